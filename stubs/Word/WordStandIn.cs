// STAND-IN (not part of the product): Word cannot run here. These are the Word enums Snapshot
// names, with Word's values, and a plain object model with only the members Snapshot's late-bound
// calls use. A document keeps its paragraphs, section breaks and tables; SaveAs writes them as
// plain text (a table row as its cells between '|'), PrintOut writes the same text to
// "<document>.print.txt". Application carries ProgId "Word.Application" for CreateObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Interop.Word
{
    public enum WdWindowState { wdWindowStateNormal = 0, wdWindowStateMaximize = 1, wdWindowStateMinimize = 2 }
    public enum WdOrientation { wdOrientPortrait = 0, wdOrientLandscape = 1 }
    public enum WdCollapseDirection { wdCollapseEnd = 0, wdCollapseStart = 1 }
    public enum WdBreakType { wdSectionBreakNextPage = 2, wdPageBreak = 7 }
    public enum WdDefaultTableBehavior { wdWord8TableBehavior = 0, wdWord9TableBehavior = 1 }
    public enum WdAutoFitBehavior { wdAutoFitFixed = 0, wdAutoFitContent = 1, wdAutoFitWindow = 2 }
    public enum WdLineStyle { wdLineStyleNone = 0, wdLineStyleSingle = 1 }
    public enum WdParagraphAlignment { wdAlignParagraphLeft = 0, wdAlignParagraphCenter = 1, wdAlignParagraphRight = 2 }
    public enum WdBorderType { wdBorderTop = -1, wdBorderLeft = -2, wdBorderBottom = -3, wdBorderRight = -4 }
    public enum WdUnits { wdCharacter = 1, wdStory = 6 }
    public enum WdRowHeightRule { wdRowHeightAuto = 0, wdRowHeightAtLeast = 1, wdRowHeightExactly = 2 }

    [ProgId("Word.Application")]
    public class Application
    {
        public bool Visible { get; set; }
        public object WindowState { get; set; }
        public bool PrintPreview { get; set; }
        public Documents Documents { get; private set; }
        public Selection Selection { get; private set; }

        public Application()
        {
            Documents = new Documents();
            Selection = new Selection();
        }

        public void Activate() { }

        public void Quit()
        {
            foreach (Document d in Documents.ToList()) d.Close();
        }

        public float CentimetersToPoints(float Centimeters) { return Centimeters * 72f / 2.54f; }
        public float PointsToCentimeters(float Points) { return Points * 2.54f / 72f; }
    }

    public class Selection
    {
        public void EndKey(object Unit = null) { }
    }

    public class Documents : IEnumerable
    {
        private readonly List<Document> open = new List<Document>();

        public IEnumerator GetEnumerator() { return open.ToList().GetEnumerator(); }
        internal List<Document> ToList() { return open.ToList(); }
        internal void Remove(Document d) { open.Remove(d); }

        /// <summary>
        /// A document from a file this stand-in saved (each line a paragraph); read-only when the
        /// file is.
        /// </summary>
        public Document Open(object FileName, object Visible = null)
        {
            string file = Path.GetFullPath((string)FileName);
            Document d = new Document(this, file);
            foreach (string line in File.ReadAllLines(file))
                d.Blocks.Add(new Paragraph(d) { Text = line });
            d.ReadOnly = (File.GetAttributes(file) & FileAttributes.ReadOnly) != 0;
            open.Add(d);
            return d;
        }

        /// <summary>
        /// A new document, holding a copy of the template's text when one is given.
        /// </summary>
        public Document Add(object Template = null, object Visible = null)
        {
            Document d = new Document(this, null);
            if (Template is string && File.Exists((string)Template))
                foreach (string line in File.ReadAllLines((string)Template))
                    d.Blocks.Add(new Paragraph(d) { Text = line });
            open.Add(d);
            return d;
        }
    }

    public class Document
    {
        private static readonly string[] builtInStyles = { "Normal", "Heading 1", "Heading 2", "Heading 3", "Title", "Subtitle" };
        private static int unnamed;
        private readonly Documents owner;
        internal readonly List<object> Blocks = new List<object>();
        internal readonly List<PageSetup> Sections = new List<PageSetup> { new PageSetup() };
        private string fullName;

        internal Document(Documents owner, string fullName)
        {
            this.owner = owner;
            this.fullName = fullName;
            if (fullName == null) Name = "Document" + (++unnamed);
            else Name = Path.GetFileName(fullName);
        }

        public string Name { get; private set; }
        public bool ReadOnly { get; internal set; }
        public PageSetup PageSetup { get { return Sections[Sections.Count - 1]; } }
        public Range Content { get { return new Range(this, null); } }
        public Paragraphs Paragraphs { get { return new Paragraphs(this); } }
        public Tables Tables { get { return new Tables(this); } }
        public InlineShapes InlineShapes { get { return new InlineShapes(); } }

        public Range Range() { return new Range(this, null); }

        /// <summary>
        /// The style of that name, or null when the document has no such style.
        /// </summary>
        public object Styles(object Index)
        {
            return builtInStyles.Contains((string)Index) ? Index : null;
        }

        public void Activate() { }

        public void SaveAs(object FileName)
        {
            fullName = Path.GetFullPath((string)FileName);
            Name = Path.GetFileName(fullName);
            File.WriteAllText(fullName, ToText());
        }

        public void PrintOut()
        {
            File.WriteAllText((fullName ?? Name) + ".print.txt", ToText());
        }

        public void Close()
        {
            owner.Remove(this);
        }

        internal Paragraph LastParagraph()
        {
            Paragraph p = Blocks.Count > 0 ? Blocks[Blocks.Count - 1] as Paragraph : null;
            if (p == null)
            {
                p = new Paragraph(this);
                Blocks.Add(p);
            }
            return p;
        }

        private string ToText()
        {
            StringBuilder sb = new StringBuilder();
            foreach (object block in Blocks)
            {
                if (block is Paragraph) sb.Append(((Paragraph)block).Text).Append("\r\n");
                else if (block is Table)
                    foreach (Row row in ((Table)block).RowList)
                        sb.Append("| ").Append(string.Join(" | ", row.CellList.Select(c => c.Text))).Append(" |\r\n");
                else sb.Append("[section break: ").Append(((PageSetup)block).Orientation).Append("]\r\n");
            }
            return sb.ToString();
        }
    }

    public class PageSetup
    {
        public WdOrientation Orientation { get; set; }
        public float PageWidth { get { return Orientation == WdOrientation.wdOrientPortrait ? 595f : 842f; } }
        public float LeftMargin { get { return 72f; } }
        public float RightMargin { get { return 72f; } }
    }

    public class Paragraphs
    {
        private readonly Document doc;
        internal Paragraphs(Document doc) { this.doc = doc; }

        public Paragraph Add()
        {
            Paragraph p = new Paragraph(doc);
            doc.Blocks.Add(p);
            return p;
        }

        public object Alignment { get; set; }
    }

    /// <summary>
    /// Text with a style; also the text of a table cell.
    /// </summary>
    public class Paragraph
    {
        internal Paragraph(Document doc) { Text = ""; Style = "Normal"; }
        public string Text { get; set; }
        public object Style { get; set; }
        public Range Range { get { return new Range(null, this); } }
    }

    /// <summary>
    /// Either the end of a document (Content, Range()) or the text of a paragraph or cell.
    /// </summary>
    public class Range
    {
        private readonly Document doc;
        private readonly Paragraph text;

        internal Range(Document doc, Paragraph text)
        {
            this.doc = doc;
            this.text = text;
        }

        internal Document Document { get { return doc; } }

        public string Text
        {
            get { return text != null ? text.Text : ""; }
            set { if (text != null) text.Text = value; else doc.LastParagraph().Text = value; }
        }

        public object Style
        {
            get { return text != null ? text.Style : null; }
            set { if (text != null) text.Style = value; }
        }

        public Sections Sections { get { return new Sections(doc); } }
        public ParagraphFormat ParagraphFormat { get { return new ParagraphFormat(); } }
        public Font Font { get { return new Font(); } }
        public Paragraphs Paragraphs { get { return new Paragraphs(doc); } }

        public void Collapse(object Direction = null) { }
        public void MoveEnd(object Unit = null, object Count = null) { }

        public void InsertAfter(object Text)
        {
            if (text != null) text.Text += Text;
            else doc.LastParagraph().Text += Text;
        }

        /// <summary>
        /// A section break at the end of the document starts a new section with the same page
        /// setup.
        /// </summary>
        public void InsertBreak(object Type = null)
        {
            PageSetup next = new PageSetup { Orientation = doc.PageSetup.Orientation };
            doc.Sections.Add(next);
            doc.Blocks.Add(next);
        }

        internal Table Table;

        public Row Rows(object Index)
        {
            return Table.Rows(Index) as Row;
        }
    }

    public class Sections
    {
        private readonly Document doc;
        internal Sections(Document doc) { this.doc = doc; }
        public PageSetup PageSetup { get { return doc.PageSetup; } }
    }

    public class ParagraphFormat { public object Alignment { get; set; } }
    public class Font { public object Color { get; set; } }
    public class Shading { public object BackgroundPatternColor { get; set; } }

    public class Borders
    {
        public object InsideLineStyle { get; set; }
        public object OutsideLineStyle { get; set; }
        public bool Visible { get; set; }
    }

    public class Tables
    {
        private readonly Document doc;
        internal Tables(Document doc) { this.doc = doc; }

        public Table Add(Range range, int NumRows, int NumColumns, object DefaultTableBehavior = null, object AutoFitBehavior = null)
        {
            Table t = new Table(range.Document ?? doc, NumRows, NumColumns);
            doc.Blocks.Add(t);
            return t;
        }
    }

    public class Table
    {
        private readonly Document doc;
        internal readonly List<Row> RowList = new List<Row>();
        private readonly TableRows rows;

        internal Table(Document doc, int rowCount, int columnCount)
        {
            this.doc = doc;
            rows = new TableRows(this);
            for (int r = 0; r < rowCount; r++)
            {
                Row row = new Row(doc);
                for (int c = 0; c < columnCount; c++) row.CellList.Add(new Cell(doc, row));
                RowList.Add(row);
            }
        }

        public bool AllowPageBreaks { get; set; }

        public Range Range { get { return new Range(doc, null) { Table = this }; } }

        public Borders Borders(object Index = null) { return new Borders(); }

        public Cell Cell(int row, int Column) { return RowList[row - 1].CellList[Column - 1]; }

        /// <summary>
        /// Row Index (from 1), or the rows as a whole without one.
        /// </summary>
        public object Rows(object Index = null)
        {
            if (Index == null) return rows;
            return RowList[Convert.ToInt32(Index) - 1];
        }

        public Column Columns(object Index) { return new Column(); }
    }

    public class TableRows
    {
        internal TableRows(Table table) { }
        public object HeightRule { get; set; }
    }

    public class Column { public object Width { get; set; } }

    public class Row
    {
        private readonly Document doc;
        internal readonly List<Cell> CellList = new List<Cell>();
        internal Row(Document doc) { this.doc = doc; }

        public bool HeadingFormat { get; set; }
        public IEnumerable Cells { get { return CellList.ToList(); } }
        public Range Range { get { return new Range(doc, new Paragraph(doc)); } }
    }

    public class Cell
    {
        private readonly Row row;
        private readonly Paragraph content;

        internal Cell(Document doc, Row row)
        {
            this.row = row;
            content = new Paragraph(doc);
        }

        internal string Text { get { return content.Text; } }

        public Range Range { get { return new Range(null, content); } }
        public Shading Shading { get { return new Shading(); } }
        public object LeftPadding { get; set; }
        public object RightPadding { get; set; }
        public Borders Borders(object Index = null) { return new Borders(); }

        /// <summary>
        /// This cell takes the place of every cell of its row up to MergeTo, which are removed.
        /// </summary>
        public void Merge(Cell MergeTo)
        {
            int from = row.CellList.IndexOf(this);
            int to = row.CellList.IndexOf(MergeTo);
            if (from < 0 || to <= from) throw new ArgumentException("Cells cannot be merged");
            row.CellList.RemoveRange(from + 1, to - from);
        }
    }

    public class InlineShapes
    {
        /// <summary>
        /// The picture stands in the range's text as "[picture: file]".
        /// </summary>
        public void AddPicture(string FileName, object LinkToFile = null, object SaveWithDocument = null, Range Range = null)
        {
            if (Range != null) Range.Text = "[picture: " + Path.GetFileName(FileName) + "]";
        }
    }
}

/*
 * Holds the shared types and constants for snapshot processing. They cover table and line
 * definitions, per-column cell data, the command kinds a line can carry, the two exception types
 * and the separator and default-formatting constants. The line definitions carry both the parsed
 * source data and the row and column values filled in while a table is written.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic.MyServices;
using MSWORD = Microsoft.Office.Interop.Word;

namespace Snapshot
{
    internal static class SnapConstants
    {
        public class TableDefinition
        {
            public int TableType;
            public int RowCount;
            public int ColumnCount;
            public decimal[] ColumnWidths;
            /// <summary>
            /// Not set by the constructor, so it starts at zero.
            /// </summary>
            public decimal TotalColumnWidth;

            public TableDefinition(int tableType = 0)
            {
                TableType = tableType;
                RowCount = 0;
                ColumnCount = 0;
                ColumnWidths = null;
            }
        }

        public class LineDefinition
        {
            // Source
            public readonly string Source;
            /// <summary>
            /// Readonly together with Source, so a definition stays tied to the text it was parsed
            /// from.
            /// </summary>
            public readonly int LineNumber; // line number in file
            public SNPCommand Command = SNPCommand.None;
            public string Instruction = null;
            public string Style = null;
            public string Data = null;
            public int TableType = 0;
            public TableDefinition TableDef = null;
            public ColumnData[] Columns = null;

            // Usage
            public int TableRow = 0; // Row in the table
            /// <summary>
            /// Starts at zero like TableRow and is filled in as the line is used.
            /// </summary>
            public int ColumnCount = 0;

            public LineDefinition(int lineNumber, string text)
            {
                LineNumber = lineNumber;
                Source = text;
                Command = SNPCommand.None;
                Instruction = null;
                Style = null;
                Data = null;
                TableType = 0;
                TableDef = null;
                Columns = null;
                TableRow = 0;
                ColumnCount = 0;
            }
        }

        public class ColumnData
        {
            public string Text;
            public int FgndColour;
            public int BgndColour;
            public char Align = 'N';

            public ColumnData()
            {
                Text = null;
                // -1 marks a colour not given; it lies outside the 0 to 16777215 range of BGR
                // values.
                FgndColour = -1;
                BgndColour = -1;
                Align = 'N';
            }
        }

        /// <summary>
        /// The values are numbered implicitly, Text being 1 through TableData 7, so reordering the
        /// members changes their numbers.
        /// </summary>
        public enum SNPCommand
        {
            None = 0,
            Text,
            BlankText,
            OrientPortrait,
            OrientLandscape,
            PageBreak,
            TableDef,
            TableData
        }

        public class BadFormatException : Exception
        {
            public BadFormatException(int lineNumber, string message) :
                base(string.Format("Format error in line {0} : {1}", lineNumber, message))
            {

            }
        }

        public class CommandException : Exception
        {
            /// <summary>
            /// DoMain's argument checks throw this, and SnapshotMain shows its message, such as
            /// "Command error : No document specified".
            /// </summary>
            public CommandException(string message) : base(string.Format("Command error : {0}", message))
            {

            }
        }

        /// <summary>
        /// Characters that split the parts of one snapshot line.
        /// </summary>
        public const char SNPInstSepChar = ';';
        public const char SNPLineBreakChar = '\x1D';
        public const char SNPColumnSepChar = '\x1E';
        public const char SNPFormatSepChar = '\x1F';
        public const char SNPColourSepChar = '|';
        public const char SNPAlignSepChar = '@';
        public const char SNPCommentChar = '\'';

        // These colours are for Word (BGR)
        public const int SNPDefaultForeColour = 0; // Black ForeColor
        public const int SNPDefaultCellColour = 16777215; // White Shading
        public const string SNPDefaultStyle = "Normal";
    }
}

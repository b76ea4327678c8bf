/*
 * Annotates decoded lines with table layout in one forward pass. BuildTableSpecs keeps the most
 * recent table definition as running state. A TableDef line creates a TableDefinition whose column
 * count and widths are chosen by table type. Each following TableData line of the same type is
 * numbered as the next row and given its column count. GetColumnData then splits that line's data
 * into ColumnData entries holding text, colours and alignment. Any line with another command ends
 * the current table, so data lines must follow their definition with nothing in between.
 */
using System;
using System.Linq;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace Snapshot
{
    static class SnapTableSpecs
    {
        // various split characters
        private static readonly Char[] SNPColumnSepChars = new char[] { '\u001E' };
        private static readonly Char[] SNPFormatSepChars = new char[] { '\u001F' };
        /// <summary>
        /// Splits a column's format part into its colour fields.
        /// </summary>
        private static readonly Char[] SNPColourSepChars = new char[] { '|' };
        private static readonly Char[] SNPAlignSepChars = new char[] { '@' };

        /// <summary>
        /// Given the Array of imported SNP file lines, scan through and add column information to 
        /// each of the table lines by looking at prior table definition lines.
        /// </summary>
        /// <param name="lineDefs">collection of imported commands.</param>
        public static void BuildTableSpecs(SnapConstants.LineDefinition[] lineDefs)
        {
            // Carried across iterations: the table that the next TableData line belongs to, or
            // null when no table is open.
            SnapConstants.TableDefinition tableDef = null;
            SnapConstants.LineDefinition lineDef;
            int lineNumber;
            string[] sepChars;

            foreach (SnapConstants.LineDefinition currentLineDef in lineDefs)
            {
                lineDef = currentLineDef;
                lineNumber = lineDef.LineNumber;
                MainModule.SetStatus(string.Format("Parsing line# {0}", lineNumber), "");
                switch (lineDef.Command)
                {
                    case SnapConstants.SNPCommand.TableDef:
                        // Each definition starts a new table object, replacing any open one, so
                        // rows are counted afresh on it.
                        tableDef = new SnapConstants.TableDefinition(lineDef.TableType);
                        lineDef.TableDef = tableDef;
                        // figure out column count & widths
                        switch (lineDef.TableType)
                        {
                            // Types 11, 12 and 14 use fixed widths, whose totals come to 18.0,
                            // 18.0 and 11.25 in the summing below.
                            case 11:
                                tableDef.ColumnCount = 4;
                                tableDef.ColumnWidths = new decimal[] { 4.5M, 4.5M, 4.5M, 4.5M};
                                break;
                            case 12:
                                tableDef.ColumnCount = 4;
                                tableDef.ColumnWidths = new decimal[] { 4.25M, 2.5M, 4.25M, 7.0M };
                                break;
                            case 13:
                                // Type 13 reads its layout from the data: the first
                                // U+001E-separated field is the column count and the next fields
                                // are the widths, so fields "3", "2.0", "3.5", "1.5" give three
                                // columns totalling 7.0.
                                sepChars = lineDef.Data.Split(SNPColumnSepChars);
                                if (sepChars.Length < 1)
                                {
                                    throw new SnapConstants.BadFormatException(lineNumber, 
                                        "No columns defined for table");
                                }
                                tableDef.ColumnCount = Conversions.ToInteger(sepChars[0]);
                                tableDef.ColumnWidths = new decimal[tableDef.ColumnCount];
                                for (int i = 1; i <= tableDef.ColumnCount; i++)
                                {
                                    tableDef.ColumnWidths[i - 1] = Conversions.ToDecimal(sepChars[i]);
                                }
                                break;
                            case 14:
                                tableDef.ColumnCount = 2;
                                tableDef.ColumnWidths = new decimal[] { 4.25M, 7.0M };
                                break;
                            case 51:  // title row
                                // With null widths the summing below is skipped, leaving
                                // TotalColumnWidth untouched.
                                tableDef.ColumnCount = 1;
                                tableDef.ColumnWidths = null;
                                break;
                            default:
                                throw new SnapConstants.BadFormatException(lineNumber, 
                                    string.Format("Unknown table type : {0}",lineDef.TableType));
                        }
                        // calculate total of column widths
                        if (tableDef.ColumnWidths != null)
                        {
                            for (int i = 0; i <= tableDef.ColumnWidths.Length - 1; i++)
                            {
                                tableDef.TotalColumnWidth += tableDef.ColumnWidths[i];
                            }
                        }
                        break;
                    case SnapConstants.SNPCommand.TableData:
                        // A data line with no open table, or with a type different from the open
                        // table's, is rejected.
                        if (tableDef == null || tableDef.TableType != lineDef.TableType)
                        {
                            throw new SnapConstants.BadFormatException(lineNumber, 
                                string.Format("Line does not match table type : {0}", lineDef.TableType));
                        }
                        // Rows are numbered from 1 within the open table, and that number selects
                        // the per-row column counts below.
                        tableDef.RowCount += 1;
                        lineDef.TableRow = tableDef.RowCount;
                        // split data line into columns and join them to column specs
                        switch (lineDef.TableType)
                        {
                            case 11:
                                // Interaction.Choose picks by 1-based row: row 1 has 2 columns,
                                // row 2 has 3, and rows 3 to 6 have 4.
                                lineDef.ColumnCount = Conversions.ToInteger(
                                    Interaction.Choose(lineDef.TableRow, 2, 3, 4, 4, 4, 4));
                                break;
                            case 12:
                                // Row 1 has 2 columns and rows 2 to 8 have 4.
                                lineDef.ColumnCount = Conversions.ToInteger(
                                    Interaction.Choose(lineDef.TableRow, 2, 4, 4, 4, 4, 4, 4, 4));
                                break;
                            case 13: // pick up from table definition above
                                lineDef.ColumnCount = tableDef.ColumnCount;
                                break;
                            case 14:
                                lineDef.ColumnCount = tableDef.ColumnCount;
                                break;
                            case 51: // title row
                                lineDef.ColumnCount = 1;
                                break;
                            default:
                                throw new SnapConstants.BadFormatException(lineNumber, 
                                    string.Format("Unknown table type : {0}", lineDef.TableType));
                        }
                        lineDef.Columns = GetColumnData(lineDef);
                        break;
                    default:
                        // Any other command closes the table, so a later data line without a new
                        // definition throws.
                        tableDef = null;
                        break;
                }
            }
        }

        /// <summary>
        /// Split the line data into columns, each holding its text optionally followed by
        /// a format part with colours and alignment, and return them as a ColumnData Array
        /// </summary>
        /// <param name="lineDef">the table data line.</param>
        /// <returns>The column data, or null if the line has no data.</returns>
        private static SnapConstants.ColumnData[] GetColumnData(SnapConstants.LineDefinition lineDef)
        {
            string[] sepChars;
            SnapConstants.ColumnData[] columnDefs;
            object i;
            SnapConstants.ColumnData col;
            int sepPos;
            string fmtStr;
            string[] colourSeps;

            // Empty data leaves Columns null rather than an empty array.
            if (string.IsNullOrEmpty(lineDef.Data))
            {
                return null;
            }

            sepChars = lineDef.Data.Split(SNPColumnSepChars);
            // Fewer fields than columns are accepted; the unused slots stay null.
            if (sepChars.Length > lineDef.ColumnCount) 
            {
                throw new SnapConstants.BadFormatException(lineDef.LineNumber, 
                    "too many data columns");
            }
            // The array has ColumnCount + 1 slots, filled in order from index 0.
            columnDefs = new SnapConstants.ColumnData[lineDef.ColumnCount + 1];
            i = 0;
            foreach (var strText in sepChars)
            {
                col = new SnapConstants.ColumnData();
                columnDefs[Conversions.ToInteger(i)] = col;
                // The object-typed counter is advanced with AddObject and read back with ToInteger
                // as the next array index.
                i = (int)Operators.AddObject(i, 1);
                // <Text Val><format separator><format>
                sepPos = strText.IndexOf('\u001F');
                if (sepPos < 0)
                {
                    col.Text = strText;
                }
                else
                {
                    col.Text = strText.Substring(0, sepPos);
                    fmtStr = strText.Substring(sepPos + 1).Trim();
                    // Field 0 of the colour split is not read, and fields 1-3 are the foreground
                    // red, green and blue. With 5 fields the background is white and field 4 holds
                    // the remaining format; with 8 fields, fields 4-6 are the background and field
                    // 7 holds the format; any other count throws. For "|255|0|0|@R" the result is
                    // a red foreground, a white background and alignment 'R'.
                    if (fmtStr.Contains("|"))
                    {
                        colourSeps = fmtStr.Split(SNPColourSepChars);
                        if (colourSeps.Length < 5)
                        {
                            throw new SnapConstants.BadFormatException(lineDef.LineNumber,
                                string.Format("Invalid format seperator count : {0}", colourSeps.Length));
                        }
                        // Information.RGB packs the colour as red + green*256 + blue*65536, so
                        // (255,0,0) becomes 255.
                        col.FgndColour = Information.RGB(
                            Conversions.ToInteger(colourSeps[1]),
                            Conversions.ToInteger(colourSeps[2]),
                            Conversions.ToInteger(colourSeps[3]));
                        if (colourSeps.Length == 5)
                        {
                            col.BgndColour = Information.RGB(255, 255, 255);
                            fmtStr = colourSeps[4].Trim();
                        }
                        else if (colourSeps.Length == 8)
                        {
                            col.BgndColour = Information.RGB(
                                Conversions.ToInteger(colourSeps[4]),
                                Conversions.ToInteger(colourSeps[5]),
                                Conversions.ToInteger(colourSeps[6]));
                            fmtStr = colourSeps[7].Trim();
                        }
                        else
                        {
                            throw new SnapConstants.BadFormatException(lineDef.LineNumber,
                            string.Format("Invalid format seperator count : {0}", colourSeps.Length));
                        }
                    }
                    // Without a colour part the trimmed format itself is checked, so "@C" alone
                    // sets alignment 'C'; a format not starting with '@' leaves Align unset.
                    if (fmtStr.Length > 0 && fmtStr[0] == '@')
                    {
                        // A lone '@' is an error; only the character right after it is kept as the
                        // alignment.
                        if (fmtStr.Length < 2)
                        {
                            throw new SnapConstants.BadFormatException(lineDef.LineNumber,
                                string.Format("Invalid align string : '{0}'", fmtStr));
                        }
                        col.Align = fmtStr[1];
                    }
                }
            }
            return columnDefs;
        }
    }
}

/*
 * Parses a text file, line by line, into LineDefinition records. ReadSnapFile streams the file as
 * UTF-8 and drops empty lines and lines starting with an apostrophe. It discards the first
 * remaining line and hands each later line, with its 1-based physical line number, to DecodeLine.
 * DecodeLine cuts a line into a four-character instruction, a style running up to the first
 * semicolon at or after index 5, and the data after that semicolon, then picks a command from the
 * line's first and fourth characters. Format errors raise BadFormatException carrying the line
 * number, which ends the whole read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;

namespace Snapshot
{
    static class SnapImportText
    {
        /// <summary>
        /// Read the entire input file, remove blank lines and comments,
        /// skip the first data line and split the remaining lines into tokens.
        /// Construct a LineDefinition object for each line and add it to the 
        /// returned collection.
        /// </summary>
        /// <param name="fileName">file to read.</param>
        /// <returns>An Array of LineDefinition objects.</returns>
        public static SnapConstants.LineDefinition[] ReadSnapFile(string fileName)
        {
            SnapConstants.LineDefinition lineDef;
            List<SnapConstants.LineDefinition> lineDefs = new List<SnapConstants.LineDefinition>();
            // Counts every physical line read, including blank and comment lines, and is
            // incremented before decoding, so the number passed to DecodeLine is 1-based and
            // matches the file.
            int lineNumber = 0;
            int dataLines = 0;

            using (StreamReader streamReader = new StreamReader(fileName, Encoding.UTF8))
            {
                while (true)
                {
                    // The status shows the count before this line's increment, so reading the
                    // first line reports 0.
                    MainModule.SetInfo(string.Format("Reading line# {0}", lineNumber));
                    string lineText = streamReader.ReadLine();
                    if (lineText == null) break;
                    
                    lineNumber++;

                    // Only truly empty lines are skipped here; a line of spaces goes on to
                    // DecodeLine, which throws if it is shorter than six characters.
                    if (lineText.Length < 1) continue;
                    if (lineText[0] == '\'') continue;

                    dataLines++;
                    // The first non-empty, non-comment line is counted but never decoded; decoding
                    // starts with the second data line.
                    if (dataLines > 1)
                    {
                        lineDef = DecodeLine(lineNumber, lineText);
                        // DecodeLine returns null only for empty text, which the checks above
                        // already exclude.
                        if (lineDef != null)
                        {
                            lineDefs.Add(lineDef);
                        }
                    }
                }
                streamReader.Close();
            }
            return lineDefs.ToArray();
        }

        /// <summary>
        /// Create a LineDefinition object given the original line text.
        /// based on the first 4 characters.
        /// </summary>
        /// <param name="lineNumber">the original file line number, used for error messages.</param>
        /// <param name="lineText">the full text line.</param>
        /// <returns>A LineDefiniton object or null to skip the line.</returns>
        private static SnapConstants.LineDefinition DecodeLine(int lineNumber, string lineText)
        {
            char instruction;
            char type;
            int realPos;

            if (String.IsNullOrEmpty(lineText))
            {
                return null;
            }

            // Six characters is the least that holds the instruction at 0-3, a character at 4, and
            // a position 5 to start the semicolon search from.
            if (lineText.Length < 6)
            {
                throw new SnapConstants.BadFormatException(lineNumber, 
                    string.Format("Line too short :'{0}'", lineText));
            }

            instruction = lineText[0];
            // Character 0 selects the command family and character 3 the kind within it; for table
            // lines characters 1-2 hold the two-digit table type, and character 4 is never read.
            type = lineText[3];

            // find the end of the style string
            realPos = lineText.IndexOf(';', 5);
            if (realPos < 0)
            {
                throw new SnapConstants.BadFormatException(lineNumber, 
                    string.Format("Style seperator not found :'{0}'", lineText));
            }

            SnapConstants.LineDefinition lineDef = new SnapConstants.LineDefinition(lineNumber, lineText);
            // For "T11D ab;hello" the semicolon is at 7, giving Instruction "T11D", Style "ab" and
            // Data "hello"; a semicolon at index 5 gives an empty style.
            lineDef.Instruction = lineText.Substring(0, 4);
            lineDef.Style = lineText.Substring(5, realPos - 5); //string in between
            lineDef.Data = lineText.Substring(realPos + 1); //the rest of the string

            string spareData;
            switch (instruction)
            {
                case 'T':
                    // Table Definition / Data line / Text Line / Blank Text Line
                    switch (type)
                    {
                        case 'C':
                            lineDef.Command = SnapConstants.SNPCommand.TableDef;
                            // Conversions.ToLong parses the two digits, so "T11C" gives TableType
                            // 11; non-numeric digits raise a conversion error rather than
                            // BadFormatException.
                            lineDef.TableType = (int)Conversions.ToLong(lineText.Substring(1, 2));
                            break;
                        case 'D':
                            lineDef.Command = SnapConstants.SNPCommand.TableData;
                            lineDef.TableType = (int)Conversions.ToLong(lineText.Substring(1, 2));
                            break;
                        case 'T':
                            spareData = lineDef.Data;
                            // Data that is empty or starts with the U+001D character is treated as
                            // blank text.
                            if (string.IsNullOrEmpty(spareData) || spareData[0] == '\u001D')
                            {
                                lineDef.Command = SnapConstants.SNPCommand.BlankText;
                                // Data is replaced by its own length as a string, so three U+001D
                                // characters become "3" and empty data becomes "0".
                                lineDef.Data = Conversions.ToString(spareData.Length);
                            }
                            else
                            {
                                lineDef.Command = SnapConstants.SNPCommand.Text;
                            }
                            break;
                        default:
                            throw new SnapConstants.BadFormatException(lineNumber, 
                                string.Format("Bad Instruction :'{0}'", lineText));
                    }
                    break;

                case 'O': // Orientation Change Line
                    // Only the first non-space character of the data picks the orientation
                    // command; the rest of the data is not examined.
                    spareData = lineDef.Data.Trim();
                    if (string.IsNullOrEmpty(spareData))
                    {
                        throw new SnapConstants.BadFormatException(lineNumber, 
                            string.Format("Orientation type not found :'{0}'", lineText));
                    }
                    switch(spareData[0])
                    {
                        case 'B':
                            lineDef.Command = SnapConstants.SNPCommand.PageBreak;
                            break;
                        case 'P':
                            lineDef.Command = SnapConstants.SNPCommand.OrientPortrait;
                            break;
                        case 'L':
                            lineDef.Command = SnapConstants.SNPCommand.OrientLandscape;
                            break;
                        default:
                            throw new SnapConstants.BadFormatException(lineNumber, 
                                string.Format("Bad Instruction :'{0}'", lineText));
                    }
                    break;

                // P lines are returned without Command being assigned here, so they keep whatever
                // value LineDefinition gives it.
                case 'P':
                    break;

                default:
                    throw new SnapConstants.BadFormatException(lineNumber, 
                        string.Format("Unknown command :'{0}'", lineText));
            }
            return lineDef;
        }
    }
}

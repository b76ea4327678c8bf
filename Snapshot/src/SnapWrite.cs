/*
 * Writes a list of parsed line definitions into a Word document through late-bound COM calls and
 * reports problems as a set of flags. WriteLines walks the definitions in order and keeps three
 * things across lines: the current style, the last created table and the accumulated error flags.
 * Orientation commands go to SetOrientation, table definitions use CreateTable and
 * SetColumnWidths, and table rows are filled with help from SetCellAlign and SetCellColour. A
 * table-data line always writes into the table made by the most recent table-definition line, so a
 * definition must come before its rows. GetErrorMessages turns the returned flags into readable
 * messages.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using MSWORD = Microsoft.Office.Interop.Word;

namespace Snapshot
{
	/// <summary>
	/// Marked as a standard module, so every member is static and is called through the class name.
	/// </summary>
	[StandardModule]
	internal sealed class SnapWrite
	{
		/// <summary>
		/// Each value is a separate bit, so several problems can be combined in one result.
		/// WriteLines ORs them in as it meets them, and None (zero) means nothing was missing.
		/// </summary>
		[Flags()]
		public enum WriteError
		{
			None = 0,
			MissingStyle = 1,
			MissingLogoFile = 2,
			MissingClientLogoFile = 4,
			MissingGraphicFile = 8
		}

		/// <summary>
		/// Builds one message per set flag, always in the order style, logo, client logo, graphic,
		/// whatever order the problems arose in. For example, a value of 9 (MissingStyle plus
		/// MissingGraphicFile) yields two messages, and None yields an empty array.
		/// </summary>
		public static string[] GetErrorMessages(Snapshot.SnapWrite.WriteError err)
		{
			// The list is held as object, so the Add and toarray calls below are resolved at run
			// time against the List<string>.
			object messages = RuntimeHelpers.GetObjectValue(new List<string>());
			if ((err & Snapshot.SnapWrite.WriteError.MissingStyle) != Snapshot.SnapWrite.WriteError.None)
			{
				NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(messages), null, "Add", new object[]
				{
					"Missing style(s)"
				}, null, null, null, true);
			}
			if ((err & Snapshot.SnapWrite.WriteError.MissingLogoFile) != Snapshot.SnapWrite.WriteError.None)
			{
				NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(messages), null, "Add", new object[]
				{
					"Missing logo(s)"
				}, null, null, null, true);
			}
			if ((err & Snapshot.SnapWrite.WriteError.MissingClientLogoFile) != Snapshot.SnapWrite.WriteError.None)
			{
				NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(messages), null, "Add", new object[]
				{
					"Missing client logo(s)"
				}, null, null, null, true);
			}
			if ((err & Snapshot.SnapWrite.WriteError.MissingGraphicFile) != Snapshot.SnapWrite.WriteError.None)
			{
				NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(messages), null, "Add", new object[]
				{
					"Missing graphic file(s)"
				}, null, null, null, true);
			}
			// Late binding matches member names without regard to case, so "toarray" reaches
			// List<string>.ToArray.
			return (string[])NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(messages), null, "toarray", new object[0], null, null, null);
		}

		/// <summary>
		/// Makes sure the document's last section has the requested orientation. If it already has,
		/// nothing changes. Otherwise a next-page section break is added at the end and only the
		/// new section is switched, so pages already written keep their orientation.
		/// </summary>
		private static void SetOrientation(object document, MSWORD.WdOrientation orientation)
		{
			// Collapsing the whole content to its end gives an insertion point whose Sections
			// collection holds just the last section.
			object range = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Content", new object[0], null, null, null));
			NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(range), null, "Collapse", new object[]
			{
				MSWORD.WdCollapseDirection.wdCollapseEnd
			}, new string[]
			{
				"Direction"
			}, null, null, true);
			if (Operators.ConditionalCompareObjectNotEqual(NewLateBinding.LateGet(NewLateBinding.LateGet(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(range), null, "Sections", new object[0], null, null, null), null, "PageSetup", new object[0], null, null, null), null, "Orientation", new object[0], null, null, null), orientation, false))
			{
				// The break splits the document, so the range is fetched and collapsed again to
				// reach the new, empty last section rather than the one before the break.
				NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(range), null, "InsertBreak", new object[]
				{
					MSWORD.WdBreakType.wdSectionBreakNextPage
				}, null, null, null, true);
				range = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Content", new object[0], null, null, null));
				NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(range), null, "Collapse", new object[]
				{
					MSWORD.WdCollapseDirection.wdCollapseEnd
				}, new string[]
				{
					"Direction"
				}, null, null, true);
				NewLateBinding.LateSetComplex(NewLateBinding.LateGet(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(range), null, "Sections", new object[0], null, null, null), null, "PageSetup", new object[0], null, null, null), null, "Orientation", new object[]
				{
					orientation
				}, null, null, false, true);
			}
		}

		/// <summary>
		/// Adds a table with the definition's row and column counts at the end of the given range
		/// and returns it. Fixed autofit leaves column sizing to SetColumnWidths, and both inside
		/// and outside borders are set to a single line so every cell edge shows.
		/// </summary>
		private static object CreateTable(object document, object range, SnapConstants.TableDefinition tableDef)
		{
			// Collapsing first places the table after whatever the range covers instead of
			// replacing it; WriteLines relies on this when it passes the whole document range or
			// its content.
			NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(range), null, "Collapse", new object[]
			{
				MSWORD.WdCollapseDirection.wdCollapseEnd
			}, new string[]
			{
				"Direction"
			}, null, null, true);
			object tables = NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Tables", new object[0], null, null, null);
			object[] addArgs = new object[]
			{
				RuntimeHelpers.GetObjectValue(range),
				tableDef.RowCount,
				tableDef.ColumnCount,
				MSWORD.WdDefaultTableBehavior.wdWord8TableBehavior,
				MSWORD.WdAutoFitBehavior.wdAutoFitFixed
			};
			string[] argumentNames = new string[]
			{
				"range",
				"NumRows",
				"NumColumns",
				"DefaultTableBehavior",
				"AutoFitBehavior"
			};
			// The true entries let the range and the row and column counts come back from the
			// call; the two enum arguments are passed by value only.
			bool[] copyBack = new bool[]
			{
				true,
				true,
				true,
				false,
				false
			};
			object newTable = NewLateBinding.LateGet(tables, null, "Add", addArgs, argumentNames, null, copyBack);
			// After the call each flagged argument is read back, so the range and the definition's
			// row and column counts take whatever values the call returned.
			if (copyBack[0])
			{
				range = RuntimeHelpers.GetObjectValue(addArgs[0]);
			}
			if (copyBack[1])
			{
				tableDef.RowCount = (int)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(addArgs[1]), typeof(int));
			}
			if (copyBack[2])
			{
				tableDef.ColumnCount = (int)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(addArgs[2]), typeof(int));
			}
			object table = RuntimeHelpers.GetObjectValue(newTable);
			object borders = NewLateBinding.LateGet(table, null, "Borders", new object[0], null, null, null);
			NewLateBinding.LateSetComplex(borders, null, "InsideLineStyle", new object[]
			{
				MSWORD.WdLineStyle.wdLineStyleSingle
			}, null, null, false, true);
			NewLateBinding.LateSetComplex(borders, null, "OutsideLineStyle", new object[]
			{
				MSWORD.WdLineStyle.wdLineStyleSingle
			}, null, null, false, true);
			return table;
		}

		/// <summary>
		/// Sets column widths from centimetre values, converting each to points through the Word
		/// application. Without fitting, every column gets its own listed width. With fitting, all
		/// columns except the last get their listed widths and the last takes what remains of
		/// pageWidth. For example, pageWidth 17 with widths 4, 5 and 3 gives 4, 5 and 8 cm, and the
		/// listed 3 is ignored.
		/// </summary>
		private static void SetColumnWidths(decimal pageWidth, object table, decimal[] columnWidths, bool fitToWidth)
		{
			// The number of widths, not the table's column count, decides how many columns are
			// set, so the table must have at least this many columns.
			int columnCount = columnWidths.Length;
			decimal width;
			// Running total in centimetres of the widths applied in the fitting branch; the last
			// column's remainder is worked out from it.
			decimal totalWidth = default(decimal);
			if (!fitToWidth)
			{
				for (int index = 1; index <= columnCount; index++)
				{
					width = columnWidths[index - 1];
					object[] columnArgs = new object[]
					{
						index
					};
					bool[] columnCopyBack = new bool[]
					{
						true
					};
					object column = NewLateBinding.LateGet(table, null, "Columns", columnArgs, null, null, columnCopyBack);
					if (columnCopyBack[0])
					{
						index = (int)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(columnArgs[0]), typeof(int));
					}
					object[] widthArgs = new object[]
					{
						width
					};
					bool[] widthCopyBack = new bool[]
					{
						true
					};
					// CentimetersToPoints is an application method, so SnapGlobals.WordApp has to
					// be set before any table is sized.
					object points = NewLateBinding.LateGet(SnapGlobals.WordApp, null, "CentimetersToPoints", widthArgs, null, null, widthCopyBack);
					if (widthCopyBack[0])
					{
						width = (decimal)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(widthArgs[0]), typeof(decimal));
					}
					NewLateBinding.LateSetComplex(column, null, "Width", new object[]
					{
						RuntimeHelpers.GetObjectValue(points)
					}, null, null, false, true);
				}
			}
			else
			{
				// The last column is left out of this loop because its width comes from the space
				// remaining.
				int fittedColumns = columnCount - 1;
				for (int index = 1; index <= fittedColumns; index++)
				{
					width = columnWidths[index - 1];
					object[] columnArgs = new object[]
					{
						index
					};
					bool[] columnCopyBack = new bool[]
					{
						true
					};
					object column = NewLateBinding.LateGet(table, null, "Columns", columnArgs, null, null, columnCopyBack);
					if (columnCopyBack[0])
					{
						index = (int)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(columnArgs[0]), typeof(int));
					}
					object[] widthArgs = new object[]
					{
						width
					};
					bool[] widthCopyBack = new bool[]
					{
						true
					};
					object points = NewLateBinding.LateGet(SnapGlobals.WordApp, null, "CentimetersToPoints", widthArgs, null, null, widthCopyBack);
					if (widthCopyBack[0])
					{
						width = (decimal)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(widthArgs[0]), typeof(decimal));
					}
					NewLateBinding.LateSetComplex(column, null, "Width", new object[]
					{
						RuntimeHelpers.GetObjectValue(points)
					}, null, null, false, true);
					totalWidth = decimal.Add(totalWidth, width);
				}
				// The last column is resized only when the listed widths leave room. If they
				// already fill or exceed pageWidth, it keeps the width it had when the table was
				// created.
				if (decimal.Compare(pageWidth, totalWidth) > 0)
				{
					object[] columnArgs = new object[]
					{
						columnCount
					};
					bool[] columnCopyBack = new bool[]
					{
						true
					};
					object lastColumn = NewLateBinding.LateGet(table, null, "Columns", columnArgs, null, null, columnCopyBack);
					if (columnCopyBack[0])
					{
						columnCount = (int)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(columnArgs[0]), typeof(int));
					}
					NewLateBinding.LateSetComplex(lastColumn, null, "Width", new object[]
					{
						RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(SnapGlobals.WordApp, null, "CentimetersToPoints", new object[]
						{
							decimal.Subtract(pageWidth, totalWidth)
						}, null, null, null))
					}, null, null, false, true);
				}
			}
		}

		/// <summary>
		/// A non-negative foreground value sets the font colour of the cell's text, and a
		/// non-negative background value sets the cell's background shading. A negative value
		/// leaves that colour as it is.
		/// </summary>
		private static void SetCellColour(int lineNumber, object cell, SnapConstants.ColumnData cellDef)
		{
			if (cellDef.FgndColour >= 0)
			{
				NewLateBinding.LateSetComplex(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(cell), null, "range", new object[0], null, null, null)), null, "Font", new object[0], null, null, null)), null, "Color", new object[]
				{
					cellDef.FgndColour
				}, null, null, false, true);
			}
			if (cellDef.BgndColour >= 0)
			{
				NewLateBinding.LateSetComplex(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(cell), null, "Shading", new object[0], null, null, null)), null, "BackgroundPatternColor", new object[]
				{
					cellDef.BgndColour
				}, null, null, false, true);
			}
		}

		/// <summary>
		/// Sets the cell's paragraph alignment from a one-letter code: 'C' centre, 'L' left, 'R'
		/// right, and 'N' leaves the alignment alone. The comparison is exact, so lower-case
		/// letters are rejected.
		/// </summary>
		private static void SetCellAlign(int lineNumber, object cell, SnapConstants.ColumnData cellDef)
		{
			char align = cellDef.Align;
			if (align != 'C')
			{
				if (align != 'L')
				{
					if (align != 'R')
					{
						if (align != 'N')
						{
							throw new SnapConstants.BadFormatException(lineNumber, string.Format("Invalid alignment :'{0}'", cellDef.Align));
						}
					}
					else
					{
						NewLateBinding.LateSetComplex(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(cell), null, "Range", new object[0], null, null, null)), null, "ParagraphFormat", new object[0], null, null, null)), null, "Alignment", new object[]
						{
							MSWORD.WdParagraphAlignment.wdAlignParagraphRight
						}, null, null, false, true);
					}
				}
				else
				{
					NewLateBinding.LateSetComplex(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(cell), null, "Range", new object[0], null, null, null)), null, "ParagraphFormat", new object[0], null, null, null)), null, "Alignment", new object[]
					{
						MSWORD.WdParagraphAlignment.wdAlignParagraphLeft
					}, null, null, false, true);
				}
			}
			else
			{
				NewLateBinding.LateSetComplex(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(cell), null, "Range", new object[0], null, null, null)), null, "ParagraphFormat", new object[0], null, null, null)), null, "Alignment", new object[]
				{
					MSWORD.WdParagraphAlignment.wdAlignParagraphCenter
				}, null, null, false, true);
			}
		}

		/// <summary>
		/// Writes each line definition to the document in order and returns the combined problem
		/// flags. Missing styles, logos and graphic files are not fatal: a fallback style or
		/// placeholder text is used and a flag is raised. A bad alignment code or non-numeric blank
		/// count throws instead.
		/// </summary>
		public static SnapWrite.WriteError WriteLines(object document, SnapConstants.LineDefinition[] lineDefs)
		{
			// These locals live across loop iterations. style and table in particular carry from
			// one line to the next, which is how a table-data line finds its table.
			object cell = null;
			SnapConstants.ColumnData[] columns = null;
			object paragraph = null;
			object range = null;
			object table = null;
			object row = null;
			string style = null;
			SnapWrite.WriteError writeError = SnapWrite.WriteError.None;
			int lineCount = lineDefs.Length;
			int lineIndex = 0;
			// Activating the document makes it the one the application's Selection acts on, which
			// the final EndKey call depends on.
			NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(document), null, "Activate", new object[0], null, null, null, true);
			SnapConstants.LineDefinition[] lines = lineDefs;
			for (int position = 0; position < lines.Length; position++)
			{
				SnapConstants.LineDefinition lineDefinition = lines[position];
				lineIndex++;
				// lineIndex counts from 1, so the fifth of twenty definitions is reported as
				// "Processing line# 5 of 20".
				MainModule.SetInfo(string.Format("Processing line# {0} of {1}", lineIndex, lineCount));
				int lineNumber = lineDefinition.LineNumber;
				// A line without a style keeps the style set by earlier lines; only a named style
				// replaces it.
				if (!string.IsNullOrEmpty(lineDefinition.Style))
				{
					object[] styleArgs = new object[]
					{
						lineDefinition.Style
					};
					bool[] styleCopyBack = new bool[]
					{
						true
					};
					object foundStyle = null;
					try
					{
						// Indexing Styles with a name the document lacks throws. The catch turns
						// that into a missing-style result instead of stopping the write.
						foundStyle = NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Styles", styleArgs, null, null, styleCopyBack);
					}
					catch (Exception)
					{
						foundStyle = null;
					}
					if (styleCopyBack[0])
					{
						lineDefinition.Style = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(styleArgs[0]), typeof(string));
					}
					if (foundStyle != null)
					{
						style = lineDefinition.Style;
					}
					else
					{
						// An unknown style falls back to "Normal" and raises MissingStyle, but the
						// line is still written.
						style = "Normal";
						writeError |= SnapWrite.WriteError.MissingStyle;
					}
				}
				switch (lineDefinition.Command)
				{
				// Data holds a count, and that many empty paragraphs are added in the current
				// style. A count of zero or less adds none, and non-numeric data makes the
				// conversion throw.
				case SnapConstants.SNPCommand.BlankText:
				{
					int blankCount = Conversions.ToInteger(lineDefinition.Data);
					for (int blank = 1; blank <= blankCount; blank++)
					{
						paragraph = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Paragraphs", new object[0], null, null, null)), null, "Add", new object[0], null, null, null));
						// If no style is current, for example right after a table definition
						// cleared it, "Normal" is used and MissingStyle is raised.
						if (string.IsNullOrEmpty(style))
						{
							style = "Normal";
							writeError |= SnapWrite.WriteError.MissingStyle;
						}
						NewLateBinding.LateSetComplex(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(paragraph), null, "Range", new object[0], null, null, null)), null, "Style", new object[]
						{
							style
						}, null, null, false, true);
					}
					break;
				}
				case SnapConstants.SNPCommand.Text:
					// Paragraphs.Add appends a paragraph at the end of the document; its range
					// then receives the text and the style.
					paragraph = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Paragraphs", new object[0], null, null, null)), null, "Add", new object[0], null, null, null));
					range = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(paragraph), null, "Range", new object[0], null, null, null));
					NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(range), null, "Text", new object[]
					{
						lineDefinition.Data.Replace("\u001d", "\r\n")
					}, null, null);
					if (string.IsNullOrEmpty(style))
					{
						style = "Normal";
						writeError |= SnapWrite.WriteError.MissingStyle;
					}
					NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(range), null, "Style", new object[]
					{
						style
					}, null, null);
					break;
				// Starts a new page with a section break rather than a plain page break, so the
				// following content gets its own section and page setup.
				case SnapConstants.SNPCommand.PageBreak:
					range = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Content", new object[0], null, null, null));
					NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(range), null, "Collapse", new object[]
					{
						MSWORD.WdCollapseDirection.wdCollapseEnd
					}, new string[]
					{
						"Direction"
					}, null, null, true);
					NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(range), null, "InsertBreak", new object[]
					{
						MSWORD.WdBreakType.wdSectionBreakNextPage
					}, null, null, null, true);
					break;
				case SnapConstants.SNPCommand.OrientPortrait:
					// Orientation commands go through SetOrientation, which adds a section only
					// when the orientation actually changes.
					Snapshot.SnapWrite.SetOrientation(RuntimeHelpers.GetObjectValue(document), MSWORD.WdOrientation.wdOrientPortrait);
					break;
				case SnapConstants.SNPCommand.OrientLandscape:
					Snapshot.SnapWrite.SetOrientation(RuntimeHelpers.GetObjectValue(document), MSWORD.WdOrientation.wdOrientLandscape);
					break;
				// Works out the printable width, moves to landscape if the table would not fit,
				// then builds the table in the layout chosen by TableType. A TableType other than
				// 11, 12, 13, 14 or 51 builds no table.
				case SnapConstants.SNPCommand.TableDef:
				{
					SnapConstants.TableDefinition tableDefinition = lineDefinition.TableDef;
					int rowCount = tableDefinition.RowCount;
					// Printable width in points is page width minus both margins, rounded to a
					// whole number before it is converted to centimetres, the unit the column
					// widths use.
					int printWidth = Conversions.ToInteger(Operators.SubtractObject(Operators.SubtractObject(NewLateBinding.LateGet(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "PageSetup", new object[0], null, null, null), null, "PageWidth", new object[0], null, null, null), NewLateBinding.LateGet(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "PageSetup", new object[0], null, null, null), null, "LeftMargin", new object[0], null, null, null)), NewLateBinding.LateGet(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "PageSetup", new object[0], null, null, null), null, "RightMargin", new object[0], null, null, null)));
					object[] widthArgs = new object[]
					{
						printWidth
					};
					bool[] widthCopyBack = new bool[]
					{
						true
					};
					object centimetres = NewLateBinding.LateGet(SnapGlobals.WordApp, null, "PointsToCentimeters", widthArgs, null, null, widthCopyBack);
					if (widthCopyBack[0])
					{
						printWidth = (int)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(widthArgs[0]), typeof(int));
					}
					// pageWidth, the printable width in centimetres, is what the fitted layouts
					// stretch their last column to fill.
					decimal pageWidth = Conversions.ToDecimal(centimetres);
					// When the table's total column width exceeds the printable width, the last
					// section is moved to landscape in the same way SetOrientation does. A
					// next-page section break is added only if that section is not already
					// landscape.
					if (decimal.Compare(pageWidth, tableDefinition.TotalColumnWidth) < 0)
					{
						range = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Content", new object[0], null, null, null));
						NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(range), null, "Collapse", new object[]
						{
							MSWORD.WdCollapseDirection.wdCollapseEnd
						}, new string[]
						{
							"Direction"
						}, null, null, true);
						if (Operators.ConditionalCompareObjectNotEqual(NewLateBinding.LateGet(NewLateBinding.LateGet(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(range), null, "Sections", new object[0], null, null, null), null, "PageSetup", new object[0], null, null, null), null, "Orientation", new object[0], null, null, null), MSWORD.WdOrientation.wdOrientLandscape, false))
						{
							NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(range), null, "InsertBreak", new object[]
							{
								MSWORD.WdBreakType.wdSectionBreakNextPage
							}, null, null, null, true);
							range = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Content", new object[0], null, null, null));
							NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(range), null, "Collapse", new object[]
							{
								MSWORD.WdCollapseDirection.wdCollapseEnd
							}, new string[]
							{
								"Direction"
							}, null, null, true);
							NewLateBinding.LateSetComplex(NewLateBinding.LateGet(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(range), null, "Sections", new object[0], null, null, null), null, "PageSetup", new object[0], null, null, null), null, "Orientation", new object[]
							{
								MSWORD.WdOrientation.wdOrientLandscape
							}, null, null, false, true);
						}
					}
					int tableType = lineDefinition.TableType;
					// Layout 11 appends a space to the content and then adds the table at the end
					// of the whole document range, with fixed column widths. It then merges cells
					// in rows 1 and 2 to form the logo header that the matching data lines fill.
					if (tableType == 11)
					{
						NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Content", new object[0], null, null, null)), null, "InsertAfter", new object[]
						{
							" "
						}, null, null, null, true);
						table = RuntimeHelpers.GetObjectValue(Snapshot.SnapWrite.CreateTable(RuntimeHelpers.GetObjectValue(document), RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Range", new object[0], null, null, null)), tableDefinition));
						Snapshot.SnapWrite.SetColumnWidths(pageWidth, RuntimeHelpers.GetObjectValue(table), tableDefinition.ColumnWidths, false);

						// Row 1 cell 1 is merged with cell 2. The next merge uses cell indexes as
						// they stand after this one, so its Cell(1, 2) is the cell that was
						// originally third.
						object mergeSource = NewLateBinding.LateGet(table, null, "Cell", new object[] { 1, 1 }, new string[] { "row", "Column" }, null, null);
						object[] mergeArgs = new object[]
						{
							RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(table, null, "Cell", new object[] { 1, 2 }, new string[] { "row", "Column" }, null, null))
						};
						bool[] mergeCopyBack = new bool[]
						{
							true
						};
						NewLateBinding.LateCall(mergeSource, null, "Merge", mergeArgs, new string[] { "MergeTo" }, null, mergeCopyBack, true);
						if (mergeCopyBack[0])
						{
							// If the late-bound call marked MergeTo as passed back, the value it
							// returned is written through the table's Cell property.
							NewLateBinding.LateSetComplex(table, null, "Cell", new object[] { 1, 2, RuntimeHelpers.GetObjectValue(mergeArgs[0]) }, new string[] { "row", "Column" }, null, true, false);
						}

						mergeSource = NewLateBinding.LateGet(table, null, "Cell", new object[] { 1, 2 }, new string[] { "row", "Column" }, null, null);
						mergeArgs = new object[]
						{
							RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(table, null, "Cell", new object[] { 1, 3 }, new string[] { "row", "Column" }, null, null))
						};
						mergeCopyBack = new bool[]
						{
							true
						};
						NewLateBinding.LateCall(mergeSource, null, "Merge", mergeArgs, new string[] { "MergeTo" }, null, mergeCopyBack, true);
						if (mergeCopyBack[0])
						{
							NewLateBinding.LateSetComplex(table, null, "Cell", new object[] { 1, 3, RuntimeHelpers.GetObjectValue(mergeArgs[0]) }, new string[] { "row", "Column" }, null, true, false);
						}

						// Row 2 cells 3 and 4 are merged into one.
						mergeSource = NewLateBinding.LateGet(table, null, "Cell", new object[] { 2, 3 }, new string[] { "row", "Column" }, null, null);
						mergeArgs = new object[]
						{
							RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(table, null, "Cell", new object[] { 2, 4 }, new string[] { "row", "Column" }, null, null))
						};
						mergeCopyBack = new bool[]
						{
							true
						};
						NewLateBinding.LateCall(mergeSource, null, "Merge", mergeArgs, new string[] { "MergeTo" }, null, mergeCopyBack, true);
						if (mergeCopyBack[0])
						{
							NewLateBinding.LateSetComplex(table, null, "Cell", new object[] { 2, 4, RuntimeHelpers.GetObjectValue(mergeArgs[0]) }, new string[] { "row", "Column" }, null, true, false);
						}
					}
					else if (tableType == 12)
					{
						// Layout 12 puts a fixed-width table at the end of the document and merges
						// row 1 cells 1 through 3 into one cell.
						table = RuntimeHelpers.GetObjectValue(Snapshot.SnapWrite.CreateTable(RuntimeHelpers.GetObjectValue(document), RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Range", new object[0], null, null, null)), tableDefinition));
						Snapshot.SnapWrite.SetColumnWidths(pageWidth, RuntimeHelpers.GetObjectValue(table), tableDefinition.ColumnWidths, false);

						object mergeSource = NewLateBinding.LateGet(table, null, "Cell", new object[] { 1, 1 }, new string[] { "row", "Column" }, null, null);
						object[] mergeArgs = new object[]
						{
							RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(table, null, "Cell", new object[] { 1, 3 }, new string[] { "row", "Column" }, null, null))
						};
						bool[] mergeCopyBack = new bool[]
						{
							true
						};
						NewLateBinding.LateCall(mergeSource, null, "Merge", mergeArgs, new string[] { "MergeTo" }, null, mergeCopyBack, true);
						if (mergeCopyBack[0])
						{
							NewLateBinding.LateSetComplex(table, null, "Cell", new object[] { 1, 3, RuntimeHelpers.GetObjectValue(mergeArgs[0]) }, new string[] { "row", "Column" }, null, true, false);
						}
					}
					else if (tableType == 13)
					{
						// Layouts 13 and 14 anchor the table on the content with its last two
						// characters dropped. CreateTable collapses that range to its end, so the
						// table goes in just before those two characters rather than after them.
						range = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Content", new object[0], null, null, null));
						NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(range), null, "MoveEnd", new object[]
						{
							MSWORD.WdUnits.wdCharacter,
							-2
						}, new string[]
						{
							"Unit",
							"Count"
						}, null, null, true);
						table = RuntimeHelpers.GetObjectValue(Snapshot.SnapWrite.CreateTable(RuntimeHelpers.GetObjectValue(document), RuntimeHelpers.GetObjectValue(range), tableDefinition));
						// Fitting stretches the last column so the table fills the printable
						// width.
						Snapshot.SnapWrite.SetColumnWidths(pageWidth, RuntimeHelpers.GetObjectValue(table), tableDefinition.ColumnWidths, true);
						// At most the first two rows become heading rows; a one-row table gets
						// only row 1.
						int headingRows = (rowCount > 2) ? 2 : rowCount;
						for (int rowIndex = 1; rowIndex <= headingRows; rowIndex++)
						{
							object[] rowArgs = new object[]
							{
								rowIndex
							};
							bool[] rowCopyBack = new bool[]
							{
								true
							};
							object headingRow = NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(table), null, "Rows", rowArgs, null, null, rowCopyBack);
							if (rowCopyBack[0])
							{
								rowIndex = (int)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(rowArgs[0]), typeof(int));
							}
							row = RuntimeHelpers.GetObjectValue(headingRow);
							// HeadingFormat makes Word repeat the row at the top of each page the
							// table runs onto.
							NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(row), null, "HeadingFormat", new object[]
							{
								true
							}, null, null);
							int cellIndex = 1;
							IEnumerator cells = ((IEnumerable)NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(row), null, "Cells", new object[0], null, null, null)).GetEnumerator();
							try
							{
								while (cells.MoveNext())
								{
									cell = RuntimeHelpers.GetObjectValue(cells.Current);
									// Each row 1 cell has its bottom border hidden.
									if (rowIndex == 1)
									{
										NewLateBinding.LateSetComplex(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(cell), null, "Borders", new object[]
										{
											MSWORD.WdBorderType.wdBorderBottom
										}, null, null, null), null, "Visible", new object[]
										{
											false
										}, null, null, false, true);
									}
									// Every heading cell except the first cell of row 1 gets zero
									// left and right padding.
									if (rowIndex != 1 || cellIndex != 1)
									{
										NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(cell), null, "LeftPadding", new object[]
										{
											0
										}, null, null);
										NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(cell), null, "RightPadding", new object[]
										{
											0
										}, null, null);
									}
									cellIndex++;
								}
							}
							finally
							{
								// The enumerator is disposed if it supports that, even when a Word
								// call inside the loop throws.
								if (cells is IDisposable)
								{
									(cells as IDisposable).Dispose();
								}
							}
						}
					}
					else if (tableType == 14)
					{
						// Layout 14 uses the same placement and fitted widths as layout 13 but
						// sets no heading rows.
						range = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Content", new object[0], null, null, null));
						NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(range), null, "MoveEnd", new object[]
						{
							MSWORD.WdUnits.wdCharacter,
							-2
						}, new string[]
						{
							"Unit",
							"Count"
						}, null, null, true);
						table = RuntimeHelpers.GetObjectValue(Snapshot.SnapWrite.CreateTable(RuntimeHelpers.GetObjectValue(document), RuntimeHelpers.GetObjectValue(range), tableDefinition));
						Snapshot.SnapWrite.SetColumnWidths(pageWidth, RuntimeHelpers.GetObjectValue(table), tableDefinition.ColumnWidths, true);
					}
					else if (tableType == 51)
					{
						tableDefinition = lineDefinition.TableDef;
						table = RuntimeHelpers.GetObjectValue(Snapshot.SnapWrite.CreateTable(RuntimeHelpers.GetObjectValue(document), RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "Content", new object[0], null, null, null)), tableDefinition));
						// A title table has no column widths and keeps the full width.
						if (tableDefinition.ColumnWidths != null)
						{
							Snapshot.SnapWrite.SetColumnWidths(pageWidth, RuntimeHelpers.GetObjectValue(table), tableDefinition.ColumnWidths, false);
						}
						// AllowPageBreaks false keeps the table from splitting across pages, and
						// automatic row height lets each row grow to fit its text or picture.
						NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(table), null, "AllowPageBreaks", new object[]
						{
							false
						}, null, null);
						NewLateBinding.LateSetComplex(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(table), null, "Rows", new object[0], null, null, null)), null, "HeightRule", new object[]
						{
							MSWORD.WdRowHeightRule.wdRowHeightAuto
						}, null, null, false, true);
					}
					// The style is cleared after every table definition, so the next line must
					// name its own style or fall back to "Normal" with MissingStyle.
					style = null;
					break;
				}
				// Fills one row of the most recent table. TableRow is 1-based and picks the row,
				// TableType decides how the column entries map onto cells, and the current style
				// is applied to the whole row before any cell is filled.
				case SnapConstants.SNPCommand.TableData:
				{
					columns = lineDefinition.Columns;
					int tableRow = lineDefinition.TableRow;
					// table stays null until a table-definition line has run, so a data line needs
					// one before it.
					object tableRange = NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(table), null, "Range", new object[0], null, null, null);
					object[] rowArgs = new object[]
					{
						tableRow
					};
					bool[] rowCopyBack = new bool[]
					{
						true
					};
					object dataRow = NewLateBinding.LateGet(tableRange, null, "Rows", rowArgs, null, null, rowCopyBack);
					if (rowCopyBack[0])
					{
						tableRow = (int)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(rowArgs[0]), typeof(int));
					}
					row = RuntimeHelpers.GetObjectValue(dataRow);
					if (string.IsNullOrEmpty(style))
					{
						style = "Normal";
						writeError |= SnapWrite.WriteError.MissingStyle;
					}
					NewLateBinding.LateSetComplex(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(row), null, "range", new object[0], null, null, null)), null, "Style", new object[]
					{
						style
					}, null, null, false, true);
					int tableType = lineDefinition.TableType;
					if (tableType == 11)
					{
						// cellIndex is 1-based and counts the row's actual cells, which after the
						// layout-11 merges can be fewer than the table's columns.
						int cellIndex = 1;
						IEnumerator cells = ((IEnumerable)NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(row), null, "Cells", new object[0], null, null, null)).GetEnumerator();
						try
						{
							while (cells.MoveNext())
							{
								cell = RuntimeHelpers.GetObjectValue(cells.Current);
								range = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(cell), null, "Range", new object[0], null, null, null));
								// Shortening each cell range by one character leaves out the
								// end-of-cell mark, so text and pictures go inside the cell
								// without replacing that mark.
								NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(range), null, "MoveEnd", new object[]
								{
									MSWORD.WdUnits.wdCharacter,
									-1
								}, new string[]
								{
									"Unit",
									"Count"
								}, null, null, true);
								if (tableRow == 1 && cellIndex == 1)
								{
									string filename = columns[0].Text;
									if (File.Exists(filename))
									{
										// The AddPicture arguments are the file name, LinkToFile
										// false and SaveWithDocument true, so the picture is
										// embedded in the document, followed by the shortened cell
										// range as the target.
										object[] pictureArgs = new object[]
										{
											filename,
											false,
											true,
											RuntimeHelpers.GetObjectValue(range)
										};
										bool[] pictureCopyBack = new bool[]
										{
											true,
											false,
											false,
											true
										};
										NewLateBinding.LateCall(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "InlineShapes", new object[0], null, null, null), null, "AddPicture", pictureArgs, null, null, pictureCopyBack, true);
										if (pictureCopyBack[0])
										{
											filename = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(pictureArgs[0]), typeof(string));
										}
										if (pictureCopyBack[3])
										{
											range = RuntimeHelpers.GetObjectValue(pictureArgs[3]);
										}
									}
									else
									{
										// A missing logo file leaves placeholder text in the cell
										// and raises MissingLogoFile; writing carries on.
										NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(range), null, "Text", new object[]
										{
											"Contoso Logo"
										}, null, null);
										writeError |= SnapWrite.WriteError.MissingLogoFile;
									}
								}
								else if (tableRow == 1 && cellIndex == 2)
								{
									// The client logo cell is centred before its picture or
									// placeholder is added.
									NewLateBinding.LateSetComplex(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(range), null, "ParagraphFormat", new object[0], null, null, null)), null, "Alignment", new object[]
									{
										MSWORD.WdParagraphAlignment.wdAlignParagraphCenter
									}, null, null, false, true);
									string filename = columns[1].Text;
									if (File.Exists(filename))
									{
										object[] pictureArgs = new object[]
										{
											filename,
											false,
											true,
											RuntimeHelpers.GetObjectValue(range)
										};
										bool[] pictureCopyBack = new bool[]
										{
											true,
											false,
											false,
											true
										};
										NewLateBinding.LateCall(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "InlineShapes", new object[0], null, null, null), null, "AddPicture", pictureArgs, null, null, pictureCopyBack, true);
										if (pictureCopyBack[0])
										{
											filename = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(pictureArgs[0]), typeof(string));
										}
										if (pictureCopyBack[3])
										{
											range = RuntimeHelpers.GetObjectValue(pictureArgs[3]);
										}
									}
									else
									{
										// A missing client logo file leaves placeholder text and
										// raises MissingClientLogoFile.
										NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(range), null, "Text", new object[]
										{
											"Client Logo"
										}, null, null);
										writeError |= SnapWrite.WriteError.MissingClientLogoFile;
									}
								}
								else
								{
									// Cells after the two logo cells use the entry at the same
									// position, so cellIndex 3 takes columns[2]. A null entry
									// leaves the cell empty.
									object columnData = columns[cellIndex - 1];
									if (columnData != null)
									{
										NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(range), null, "Text", new object[]
										{
											RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(columnData, null, "Text", new object[0], null, null, null))
										}, null, null);
										Snapshot.SnapWrite.SetCellAlign(lineNumber, RuntimeHelpers.GetObjectValue(cell), (SnapConstants.ColumnData)columnData);
									}
								}
								cellIndex++;
							}
						}
						finally
						{
							if (cells is IDisposable)
							{
								(cells as IDisposable).Dispose();
							}
						}
					}
					else if (tableType == 12)
					{
						// Layouts 12, 13 and 14 pair each cell with columns[n] counting from 0, so
						// the array must have an entry for every cell in the row. A null entry
						// leaves that cell untouched.
						int columnIndex = 0;
						IEnumerator cells = ((IEnumerable)NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(row), null, "Cells", new object[0], null, null, null)).GetEnumerator();
						try
						{
							while (cells.MoveNext())
							{
								cell = RuntimeHelpers.GetObjectValue(cells.Current);
								object columnData = columns[columnIndex];
								if (columnData != null)
								{
									range = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(cell), null, "Range", new object[0], null, null, null));
									NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(range), null, "Text", new object[]
									{
										RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(columnData, null, "Text", new object[0], null, null, null))
									}, null, null);
									Snapshot.SnapWrite.SetCellAlign(lineNumber, RuntimeHelpers.GetObjectValue(cell), (SnapConstants.ColumnData)columnData);
									Snapshot.SnapWrite.SetCellColour(lineNumber, RuntimeHelpers.GetObjectValue(cell), (SnapConstants.ColumnData)columnData);
								}
								columnIndex++;
							}
						}
						finally
						{
							if (cells is IDisposable)
							{
								(cells as IDisposable).Dispose();
							}
						}
					}
					else if (tableType == 13)
					{
						int columnIndex = 0;
						IEnumerator cells = ((IEnumerable)NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(row), null, "Cells", new object[0], null, null, null)).GetEnumerator();
						try
						{
							while (cells.MoveNext())
							{
								cell = RuntimeHelpers.GetObjectValue(cells.Current);
								object columnData = columns[columnIndex];
								if (columnData != null)
								{
									range = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(cell), null, "Range", new object[0], null, null, null));
									NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(range), null, "Text", new object[]
									{
										columns[columnIndex].Text
									}, null, null);
									// In layout 13, rows 1 and 2 (the heading rows) are always
									// centred and their Align code is ignored; later rows use the
									// column's Align code.
									if (tableRow < 3)
									{
										NewLateBinding.LateSetComplex(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(cell), null, "Range", new object[0], null, null, null)), null, "Paragraphs", new object[0], null, null, null)), null, "Alignment", new object[]
										{
											MSWORD.WdParagraphAlignment.wdAlignParagraphCenter
										}, null, null, false, true);
									}
									else
									{
										Snapshot.SnapWrite.SetCellAlign(lineNumber, RuntimeHelpers.GetObjectValue(cell), (SnapConstants.ColumnData)columnData);
									}
									Snapshot.SnapWrite.SetCellColour(lineNumber, RuntimeHelpers.GetObjectValue(cell), (SnapConstants.ColumnData)columnData);
								}
								columnIndex++;
							}
						}
						finally
						{
							if (cells is IDisposable)
							{
								(cells as IDisposable).Dispose();
							}
						}
					}
					else if (tableType == 14)
					{
						int columnIndex = 0;
						IEnumerator cells = ((IEnumerable)NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(row), null, "Cells", new object[0], null, null, null)).GetEnumerator();
						try
						{
							while (cells.MoveNext())
							{
								cell = RuntimeHelpers.GetObjectValue(cells.Current);
								object columnData = columns[columnIndex];
								if (columnData != null)
								{
									range = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(cell), null, "Range", new object[0], null, null, null));
									NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(range), null, "Text", new object[]
									{
										RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(columnData, null, "Text", new object[0], null, null, null))
									}, null, null);
									Snapshot.SnapWrite.SetCellAlign(lineNumber, RuntimeHelpers.GetObjectValue(cell), (SnapConstants.ColumnData)columnData);
									Snapshot.SnapWrite.SetCellColour(lineNumber, RuntimeHelpers.GetObjectValue(cell), (SnapConstants.ColumnData)columnData);
								}
								columnIndex++;
							}
						}
						finally
						{
							if (cells is IDisposable)
							{
								(cells as IDisposable).Dispose();
							}
						}
					}
					else if (tableType == 51)
					{
						int columnIndex = 0;
						IEnumerator cells = ((IEnumerable)NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(row), null, "Cells", new object[0], null, null, null)).GetEnumerator();
						try
						{
							while (cells.MoveNext())
							{
								cell = RuntimeHelpers.GetObjectValue(cells.Current);
								// As in layout 11, the cell range is shortened past the
								// end-of-cell mark before text or a picture is placed in it.
								range = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(cell), null, "Range", new object[0], null, null, null));
								NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(range), null, "MoveEnd", new object[]
								{
									MSWORD.WdUnits.wdCharacter,
									-1
								}, new string[]
								{
									"Unit",
									"Count"
								}, null, null, true);
								// In layout 51, row 2's one cell receives the graphic named in its
								// column entry. Colour is still applied from the cell's own column
								// entry.
								if (tableRow == 2)
								{
									string graphicFile = columns[0].Text;
									if (File.Exists(graphicFile))
									{
										object[] pictureArgs = new object[]
										{
											graphicFile,
											false,
											true,
											RuntimeHelpers.GetObjectValue(range)
										};
										bool[] pictureCopyBack = new bool[]
										{
											true,
											false,
											false,
											true
										};
										NewLateBinding.LateCall(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(document), null, "InlineShapes", new object[0], null, null, null), null, "AddPicture", pictureArgs, null, null, pictureCopyBack, true);
										if (pictureCopyBack[0])
										{
											graphicFile = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(pictureArgs[0]), typeof(string));
										}
										if (pictureCopyBack[3])
										{
											range = RuntimeHelpers.GetObjectValue(pictureArgs[3]);
										}
									}
									else
									{
										// A missing graphic file leaves placeholder text and
										// raises MissingGraphicFile.
										NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(range), null, "Text", new object[]
										{
											"Graphic File Missing"
										}, null, null);
										writeError |= SnapWrite.WriteError.MissingGraphicFile;
									}
								}
								else
								{
									// Rows other than 2 take text and alignment from the entry
									// matching the cell's position.
									NewLateBinding.LateSet(RuntimeHelpers.GetObjectValue(range), null, "Text", new object[]
									{
										columns[columnIndex].Text
									}, null, null);
									Snapshot.SnapWrite.SetCellAlign(lineNumber, RuntimeHelpers.GetObjectValue(cell), columns[columnIndex]);
								}
								// Colour is applied to every layout 51 cell, including row 2's
								// graphic cell.
								Snapshot.SnapWrite.SetCellColour(lineNumber, RuntimeHelpers.GetObjectValue(cell), columns[columnIndex]);
								columnIndex++;
							}
						}
						finally
						{
							if (cells is IDisposable)
							{
								(cells as IDisposable).Dispose();
							}
						}
					}
					break;
				}
				}
			}
			// After all lines are written, the cursor moves to the end of the document (wdStory)
			// in the document activated at the start.
			object selection = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(SnapGlobals.WordApp, null, "Selection", new object[0], null, null, null));
			if (selection != null)
			{
				NewLateBinding.LateCall(selection, null, "EndKey", new object[]
				{
					MSWORD.WdUnits.wdStory
				}, new string[]
				{
					"Unit"
				}, null, null, true);
			}
			// Flags from every line are ORed together, so the result shows each kind of problem
			// once, however many times it occurred.
			return writeError;
		}
	}
}

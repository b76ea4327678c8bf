/*
 * Fills the main form's calibration grids from tables held by objCali, keeps them current, stores
 * typed edits back into objCali and saves them to files. The Populate methods add one styled row
 * per table entry and size the grid. The Update methods rewrite existing rows in place, finding
 * them by channel number or list position, and rewrite fixed columns such as names only when
 * bReload is true. The bShowall field, set by the radio buttons, decides whether unused analog and
 * digital rows show. Accepted edits set bModifiedFlag and bLastSaveBtn and enable btnSaveCal
 * unless bCalibrationStarted is set; the button's Tag picks the file to write.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Collections.Generic;
using System.Drawing;

using System.ComponentModel;


namespace DynoConfigurator
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Builds the display-only miscellaneous grid from objCali's misc table, with one row for
        /// each entry counted by GetMiscUsed and only the name and value columns filled. Returns
        /// the summed width of those two columns plus 5, or -1 if any step throws, for example when
        /// the table list holds fewer entries than GetMiscUsed reports. The grid's height grows
        /// only up to the display limit, and the vertical scroll bar reaches the rest.
        /// </summary>
        private int PopulateMiscGridCustWithValues(DataGridView grd, bool bShowall)
        {
            try
            {
                // Height starts at the header so that each counted row adds 25 pixels below it.
                int totheight = grd.ColumnHeadersHeight;

                int RowHeight = 25;
                int totwidth = 0;
                List<sMiscellaneous> lstMisclist = new List<sMiscellaneous>(4);
                DataGridViewCellStyle cs = new DataGridViewCellStyle();
                cs.Padding = new Padding(0, 0, 3, 3);
                cs.Alignment = DataGridViewContentAlignment.MiddleCenter;
                // Scroll bars stay off while rows are added and are switched back to vertical once
                // the size has been set.
                grd.ScrollBars = ScrollBars.None;

                // The list is handed over by ref for objCali to fill; the 4 is only an initial
                // capacity.
                objCali.GetMiscTableDisplay(ref lstMisclist);

                // The row count comes from GetMiscUsed, not from the list, so the list must hold
                // at least that many entries; a shorter list makes the indexing below throw and
                // the method return -1.
                for (int i = 0; i < objCali.GetMiscUsed(); i++)
                {
                    int r = grd.Rows.Add();
                    DataGridViewRow row = grd.Rows[r];
                    sMiscellaneous MiscData = lstMisclist[i];
                    row.Height = RowHeight;
                    row.DefaultCellStyle = cs;
                    // Width is reset on each row, so the final value is the counted column widths
                    // of the last row, which are the same for every row.
                    totwidth = 0;
                    for (int col = 0; col < grd.ColumnCount; col++)
                    {
                        DataGridViewCell cell = row.Cells[col];
                        cell.Style.Font = new Font(grd.DefaultCellStyle.Font.FontFamily, 9, FontStyle.Bold);
                        cell.Style.BackColor = Color.White;
                        // Cell-level alignment takes precedence over the centring in the shared
                        // row style.
                        cell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                        DataGridViewColumn column = grd.Columns[col];
                        // The column index is read as an eMiscGridColumns value; only the name and
                        // value columns are filled and added to the width, and any other column
                        // stays empty and adds nothing.
                        switch ((eMiscGridColumns)col)
                        {
                            case eMiscGridColumns.COLUMN_CHANNELNAME:
                                cell.Value = MiscData.strName.ToString();
                                totwidth += column.Width;
                                break;
                            case eMiscGridColumns.COLUMN_CHANNELVALUE:
                                cell.Value = MiscData.fValue.ToString();
                                totwidth += column.Width;
                                break;
                            default:
                                break;
                        }
                    }
                    // Only rows with index up to MAX_DIGITAL_DISPLAY_LIMIT add height, so the grid
                    // is sized for at most that many plus one rows; for example, with a limit of 3
                    // and 6 rows, the height is the header plus 4 × 25 = 100 pixels and the other
                    // rows scroll.
                    if (i <= MAX_DIGITAL_DISPLAY_LIMIT)
                    {
                        totheight += RowHeight;
                    }
                }
                // Example: name and value columns of 100 and 80 pixels give 180, plus 5 returns
                // 185, and the grid itself is set 17 pixels wider at 202.
                totwidth += 5;
                grd.Width = totwidth + 17;
                grd.Height = totheight;
                grd.ScrollBars = ScrollBars.Vertical;
                // Row heights are recalculated from row 0 to the end before the repaint, so the
                // 25-pixel heights set above take effect.
                grd.UpdateRowHeightInfo(0, true);
                grd.Refresh();
                // The ScrollBar returned by GetVerticalScroll is forced visible, even when all
                // rows fit.
                ScrollBar v = grd.GetVerticalScroll();
                v.Visible = true;
                // Callers get the content width, without the 17 extra pixels given to the grid.
                return totwidth;

            }
            catch (Exception)
            {
                // -1 sets a failure apart from any real result, which is at least 5 after the
                // margin.
                return -1;
            }
        }
        /// <summary>
        /// Builds the digital grid with one row for each entry from GetDigitalTableDisplay, filling
        /// channel number, name, default-on setting and a placeholder current status. Unlike the
        /// misc builder it has no try block, so exceptions reach the caller, and its width counts
        /// every column with no extra margin. UpdateDigitalGridDisplay later fills the live status
        /// into the rows created here, looking them up by channel number.
        /// </summary>
        private int PopulateDigitalGridCustWithValues(DataGridView grd, bool bShowall)
        {
            int totheight = grd.ColumnHeadersHeight;

            int RowHeight = 25;
            int totwidth = 0;
            List<sDigitalChannels> lstDigitalList = new List<sDigitalChannels>(48);

            DataGridViewCellStyle cs = new DataGridViewCellStyle();
            cs.Padding = new Padding(0, 0, 3, 3);
            cs.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grd.ScrollBars = ScrollBars.None;

            objCali.GetDigitalTableDisplay(ref lstDigitalList);

            // The row count follows the list itself, so an empty list adds no rows and the grid is
            // sized to the header alone.
            for (int i = 0; i < lstDigitalList.Count; ++i)
            {
                int r = grd.Rows.Add();
                DataGridViewRow row = grd.Rows[r];
                sDigitalChannels DigitalData = lstDigitalList[i];
                row.Height = RowHeight;
                row.DefaultCellStyle = cs;
                totwidth = 0;
                for (int col = 0; col < grd.ColumnCount; col++)
                {
                    DataGridViewCell cell = row.Cells[col];

                    cell.Style.Font = new Font(grd.DefaultCellStyle.Font.FontFamily, 9, FontStyle.Bold);
                    cell.Style.BackColor = Color.White;
                    cell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                    DataGridViewColumn column = grd.Columns[col];
                    // Columns not handled here keep no value but still add their width below.
                    switch ((eDigitalGridColumns)col)
                    {
                        case eDigitalGridColumns.COLUMN_CHANNELNO:
                            cell.Value = DigitalData.nChannelNo.ToString();
                            break;
                        case eDigitalGridColumns.COLUMN_CHANNELNAME:
                            cell.Value = DigitalData.strDigitalName.ToString();
                            break;
                        // Unused channels show N/A and used ones show ON or OFF from
                        // bDefaultOnState; UpdateDigitalGridDisplay compares against these exact
                        // strings.
                        case eDigitalGridColumns.COLUMN_DEFAULTONSETTING:
                            cell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            if (!DigitalData.bUsed)
                            {
                                cell.Value = "N/A";
                            }
                            else
                            {
                                if (DigitalData.bDefaultOnState)
                                {
                                    cell.Value = "ON";
                                    cell.Style.BackColor = Color.ForestGreen;
                                }
                                else
                                {
                                    cell.Value = "OFF";
                                    cell.Style.BackColor = Color.IndianRed;
                                }
                                cell.Style.BackColor = Color.White;
                            }
                            break;
                        // Current status starts as N/A on every row; UpdateDigitalGridDisplay
                        // replaces it with ON or OFF when called without reload.
                        case eDigitalGridColumns.COLUMN_CURRENTSTATUS:
                            {
                                cell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                                cell.Value = "N/A";
                            }
                            break;
                        default:
                            break;
                    }
                    totwidth += column.Width;
                }

                // Same height cap as the misc grid: rows past MAX_DIGITAL_DISPLAY_LIMIT exist but
                // add no height and are reached by scrolling.
                if (i <= MAX_DIGITAL_DISPLAY_LIMIT)
                {
                    totheight += RowHeight;
                }
            }

            // The grid is made 17 pixels wider than the returned sum of column widths.
            grd.Width = totwidth + 17;
            grd.Height = totheight;
            grd.ScrollBars = ScrollBars.Vertical;
            grd.UpdateRowHeightInfo(0, true);
            grd.Refresh();
            ScrollBar v = grd.GetVerticalScroll();
            v.Visible = true;
            // Returns the summed width of all columns of the last row, without the 17 extra
            // pixels.
            return totwidth;
        }
        /// <summary>
        /// Refreshes the digital grid in place from objCali.DigitalList. Each item's row is found
        /// by its channel number, so the grid must already hold a row at every channel number used,
        /// as PopulateDigitalGridCustWithValues creates. Returns false if anything throws, such as
        /// a missing row or a cell whose Value is still null.
        /// </summary>
        private bool UpdateDigitalGridDisplay(DataGridView grd, bool bReload)
        {
            try
            {
                for (int i = 0; i < objCali.DigitalList.Count; ++i)
                {
                    sDigitalChannels DigitalItem = objCali.DigitalList[i];
                    DataGridViewRow row;
                    // Here bShowall is the form field set by the radio buttons: when false, unused
                    // channels are hidden, and when true, every row is shown.
                    if (bShowall == false)
                    {
                        row = grd.Rows[DigitalItem.nChannelNo];
                        if (DigitalItem.bUsed == false)
                        {
                            row.Visible = false;
                        }
                        else
                        {
                            row.Visible = true;
                        }
                    }
                    else
                    {
                        row = grd.Rows[DigitalItem.nChannelNo];
                        row.Visible = true;
                    }

                    // Inside the switch, continue moves on to the next column and leaves that cell
                    // untouched, while break ends only the switch.
                    for (int col = 0; col < grd.ColumnCount; col++)
                    {
                        DataGridViewCell cell = row.Cells[col];


                        switch ((eDigitalGridColumns)col)
                        {
                            case eDigitalGridColumns.COLUMN_CHANNELNO:
                                // Without reload the channel number and name stay as they are;
                                // only the setting and status columns are rewritten.
                                if (bReload == false) continue;
                                cell.Value = DigitalItem.nChannelNo.ToString();
                                break;
                            case eDigitalGridColumns.COLUMN_CHANNELNAME:
                                if (bReload == false) continue;
                                cell.Value = DigitalItem.strDigitalName;
                                break;
                            case eDigitalGridColumns.COLUMN_DEFAULTONSETTING:
                                if (DigitalItem.bUsed == true)
                                {
                                    if (DigitalItem.bDefaultOnState)
                                    {
                                        // A cell that already shows the wanted text is skipped, so
                                        // unchanged rows are not rewritten on each refresh.
                                        if (cell.Value.ToString() == "ON") continue;
                                        cell.Value = "ON";
                                        cell.Style.BackColor = Color.ForestGreen;
                                    }
                                    else
                                    {
                                        if (cell.Value.ToString() == "OFF") continue;
                                        cell.Value = "OFF";
                                        cell.Style.BackColor = Color.IndianRed;

                                    }
                                    cell.Style.BackColor = Color.White;
                                }
                                else
                                {
                                    if (cell.Value.ToString() == "N/A") continue;
                                    cell.Value = "N/A";
                                    cell.Style.BackColor = Color.White;

                                }
                                break;
                            case eDigitalGridColumns.COLUMN_CURRENTSTATUS:
                                {
                                    // Status is live only for used channels on a non-reload pass;
                                    // a reload, or an unused channel, puts N/A back. Both sides of
                                    // & are plain bool values, so the result is the same as with
                                    // &&.
                                    if ((DigitalItem.bUsed == true) & (bReload == false))
                                    {
                                        // ON means the input matches its default state: default-on
                                        // with condition true and default-off with condition false
                                        // both show ON, and the two mismatches show OFF.
                                        if (DigitalItem.bDefaultOnState)
                                        {
                                            if (DigitalItem.bCurrentCondition)
                                            {
                                                if (cell.Value.ToString() != "ON")
                                                {
                                                    cell.Value = "ON";
                                                    cell.Style.BackColor = Color.ForestGreen;
                                                }
                                            }
                                            else
                                            {
                                                if (cell.Value.ToString() != "OFF")
                                                {
                                                    cell.Value = "OFF";
                                                    cell.Style.BackColor = Color.IndianRed;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (DigitalItem.bCurrentCondition == false)
                                            {
                                                if (cell.Value.ToString() != "ON")
                                                {
                                                    cell.Value = "ON";
                                                    cell.Style.BackColor = Color.ForestGreen;
                                                }
                                            }
                                            else
                                            {
                                                if (cell.Value.ToString() != "OFF")
                                                {
                                                    cell.Value = "OFF";
                                                    cell.Style.BackColor = Color.IndianRed;
                                                }

                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Writing only when the text differs leaves a cell that
                                        // already shows N/A as it is.
                                        if (cell.Value.ToString() != "N/A")
                                        {
                                            cell.Value = "N/A";
                                            cell.Style.BackColor = Color.White;
                                        }
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // Failure is reported only through the false return; rows already changed keep
                // their new values.
                return false;
            }
        }
        /// <summary>
        /// Builds the mechanical grid with one row for each bed counted by GetMaxBedsUsed, taken
        /// from GetMechanicalTableDisplay. Rows and cells are marked read-only, except the roller
        /// diameter and retarder teeth cells, which dataGridCalMech_CellValidating checks and
        /// stores. Unless bShowall is set, unused beds are hidden but still add height. There is no
        /// try block, so a list shorter than GetMaxBedsUsed throws to the caller.
        /// </summary>
        private int PopulateMechGridWithValues(DataGridView grd, bool bShowall)
        {

            Color WhiteSmoke = Color.FromArgb(182, 219, 166);
            Color Seagreen = Color.FromArgb(208, 98, 136);
            int totheight = grd.ColumnHeadersHeight;

            int RowHeight = 25;
            int totwidth = 0;
            List<sMechData> lstMechlist = new List<sMechData>(2);
            DataGridViewCellStyle cs = new DataGridViewCellStyle();
            cs.Padding = new Padding(0, 0, 3, 3);
            cs.Alignment = DataGridViewContentAlignment.MiddleCenter;

            objCali.GetMechanicalTableDisplay(ref lstMechlist);

            for (int i = 0; i < objCali.GetMaxBedsUsed(); i++)
            {
                int r = grd.Rows.Add();
                DataGridViewRow row = grd.Rows[r];
                sMechData MechData = lstMechlist[i];
                row.Height = RowHeight;
                row.DefaultCellStyle = cs;
                row.ReadOnly = true;
                // Here bShowall is the parameter, which hides the form field of the same name that
                // the Update methods use.
                if ((bShowall == false) && (MechData.bUsed == false))
                {
                    row.Visible = false;
                }
                else
                {
                    row.Visible = true;
                }
                totwidth = 0;
                for (int col = 0; col < grd.ColumnCount; col++)
                {
                    DataGridViewCell cell = row.Cells[col];
                    cell.Style.Font = new Font(grd.DefaultCellStyle.Font.FontFamily, 9, FontStyle.Bold);
                    cell.Style.BackColor = Color.White;
                    cell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                    DataGridViewColumn column = grd.Columns[col];
                    cell.ReadOnly = true;
                    switch ((eMechanicalGridColumn)col)
                    {
                        case eMechanicalGridColumn.COLUMN_BEDNO:
                            // Bed numbers count from 1: the first row, with i = 0, shows 1.
                            int iBedNo = i + 1;
                            cell.Value = iBedNo.ToString();
                            break;
                        case eMechanicalGridColumn.COLUMN_BEDNAME:
                            cell.Value = MechData.strBedName.ToString();
                            break;
                        case eMechanicalGridColumn.COLUMN_ROLLER_DIAMETER:
                            // These two cells are set writable after the read-only marking above.
                            cell.ReadOnly = false;
                            cell.Value = string.Format("{0}", MechData.fRollDiameter);
                            break;
                        case eMechanicalGridColumn.COLUMN_NO_RETARDER_TEETH:
                            cell.ReadOnly = false;
                            cell.Value = string.Format("{0}", MechData.fRetarderNoOfTeeth);
                            // The retarder teeth column is narrowed to 30 pixels on every row,
                            // before its width is added below.
                            column.Width = 30;
                            break;
                        default:
                            break;
                    }
                    totwidth += column.Width;
                }
                // Hidden rows still add 25 pixels, so the grid keeps room for every bed.
                totheight += RowHeight;

            }
            // Unlike the misc and digital grids, no margin is added to the width.
            grd.Width = totwidth;
            grd.Height = totheight;
            return totwidth;
        }
        /// <summary>
        /// Builds the editable miscellaneous grid. Like PopulateMiscGridCustWithValues it adds
        /// GetMiscUsed rows with name and value, but it hides unused items unless bShowall is set,
        /// makes only the value cells writable, has no height cap and leaves the scroll bars alone.
        /// Returns the two column widths plus 5, or 0 if anything throws.
        /// </summary>
        private int PopulateMiscGridWithValues(DataGridView grd, bool bShowall)
        {
            try
            {
                Color WhiteSmoke = Color.FromArgb(182, 219, 166);
                Color Seagreen = Color.FromArgb(208, 98, 136);
                int totheight = grd.ColumnHeadersHeight;

                int RowHeight = 25;
                int totwidth = 0;
                List<sMiscellaneous> lstMisclist = new List<sMiscellaneous>(2);
                DataGridViewCellStyle cs = new DataGridViewCellStyle();
                cs.Padding = new Padding(0, 0, 3, 3);
                cs.Alignment = DataGridViewContentAlignment.MiddleCenter;

                objCali.GetMiscTableDisplay(ref lstMisclist);

                for (int i = 0; i < objCali.GetMiscUsed(); i++)
                {
                    int r = grd.Rows.Add();
                    DataGridViewRow row = grd.Rows[r];
                    sMiscellaneous MiscData = lstMisclist[i];
                    row.Height = RowHeight;
                    row.DefaultCellStyle = cs;
                    row.ReadOnly = true;
                    // Hidden rows still add their 25 pixels to the height below.
                    if ((bShowall == false) && (MiscData.bUsed == false))
                    {
                        row.Visible = false;
                    }
                    else
                    {
                        row.Visible = true;
                    }
                    totwidth = 0;
                    for (int col = 0; col < grd.ColumnCount; col++)
                    {
                        DataGridViewCell cell = row.Cells[col];
                        cell.Style.Font = new Font(grd.DefaultCellStyle.Font.FontFamily, 9, FontStyle.Bold);
                        cell.Style.BackColor = Color.White;
                        cell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                        DataGridViewColumn column = grd.Columns[col];
                        cell.ReadOnly = true;
                        switch ((eMiscGridColumns)col)
                        {
                            case eMiscGridColumns.COLUMN_CHANNELNAME:
                                cell.Value = MiscData.strName.ToString();
                                totwidth += column.Width;
                                break;
                            case eMiscGridColumns.COLUMN_CHANNELVALUE:
                                // Value cells are set writable; dataGridCalMisc_CellValidating
                                // stores what is typed into them.
                                cell.ReadOnly = false;
                                cell.Value = MiscData.fValue.ToString();
                                totwidth += column.Width;
                                break;
                            default:
                                break;
                        }
                    }
                    totheight += RowHeight;
                }
                // Same width rule as the display-only misc grid: the last row's name and value
                // widths plus 5, with 17 more for the grid itself.
                totwidth += 5;
                grd.Width = totwidth + 17;
                grd.Height = totheight;
                return totwidth;
            }
            catch (Exception)
            {
                // A failure returns 0 here, where the display-only misc builder returns -1.
                return 0;
            }
        }

        /// <summary>
        /// Refreshes the analog grid in place from objCali.CalibrateList, finding each row by
        /// channel number. Voltage and result are rewritten on every call. The name and the three
        /// stored calibration points are rewritten only when bReload is true, and the points are
        /// then made read-only for unused channels and writable for used ones. bCollectingData
        /// picks the background of the two button columns. Returns false if any step throws, for
        /// example when no row exists at a channel number.
        /// </summary>
        private bool UpdateAnalogGridDisplay(DataGridView grd, bool bReload, bool bCollectingData)
        {
            try
            {
                // Two custom colours mark the button cells: the first while bCollectingData is
                // true, the second otherwise.
                Color wsmoke = Color.FromArgb(182, 219, 166);
                Color smgreen = Color.FromArgb(208, 98, 136);
                for (int i = 0; i < objCali.CalibrateList.Count; i++)
                {
                    sCalibration CalibrationData = objCali.CalibrateList[i];
                    DataGridViewRow row;
                    // Visibility follows the bShowall field, as in the digital refresh.
                    if (bShowall == false)
                    {
                        row = grd.Rows[CalibrationData.nChannelNo];
                        if (CalibrationData.bUsed == false)
                        {
                            row.Visible = false;
                        }
                        else
                        {
                            row.Visible = true;
                        }
                    }
                    else
                    {
                        row = grd.Rows[CalibrationData.nChannelNo];
                        row.Visible = true;
                    }

                    for (int col = 0; col < grd.ColumnCount; col++)
                    {
                        DataGridViewCell cell = row.Cells[col];

                        switch ((eAnalogGridColumns)col)
                        {
                            case eAnalogGridColumns.COLUMN_CHANNELNAME:
                                if (bReload == false) continue;
                                cell.Value = CalibrationData.strChannelName.ToString();
                                break;
                            case eAnalogGridColumns.COLUMN_VOLTAGE:
                                // N3 gives three decimals with the current culture's separators,
                                // so 1.23456 becomes 1.235.
                                cell.Value = string.Format("{0:N3}", CalibrationData.fVolts);
                                break;
                            case eAnalogGridColumns.COLUMN_RESULT:
                                cell.Value = string.Format("{0:N3}", CalibrationData.fResult);
                                break;

                            // Button cells are made writable and coloured by bCollectingData on
                            // every call, whether or not reloading.
                            case eAnalogGridColumns.COLUMN_BTNZEROVOLTAGE:
                                cell.ReadOnly = false;
                                if (bCollectingData == true)
                                {
                                    cell.Style.BackColor = wsmoke;
                                }
                                else
                                {
                                    cell.Style.BackColor = smgreen;
                                }
                                break;
                            case eAnalogGridColumns.COLUMN_ZEROVOLTAGE:
                                // The calibration points are rewritten only on reload, so a
                                // non-reload refresh leaves whatever the cell holds, including
                                // edits already stored in CalibrateList.
                                if (bReload == false) continue;
                                {
                                    cell.Value = string.Format("{0:N3}", CalibrationData.fVoltageAtZero);
                                    if (CalibrationData.bUsed == false)
                                    {
                                        cell.ReadOnly = true;
                                    }
                                    else
                                    {
                                        cell.ReadOnly = false;
                                    }
                                }
                                break;

                            case eAnalogGridColumns.COLUMN_BTNHIGHVOLTAGE:
                                cell.ReadOnly = false;
                                if (bCollectingData == true)
                                {
                                    cell.Style.BackColor = wsmoke;
                                }
                                else
                                {
                                    cell.Style.BackColor = smgreen;
                                }
                                break;
                            case eAnalogGridColumns.COLUMN_HIGHVOLTAGE:
                                if (bReload == false) continue;
                                {
                                    cell.Value = string.Format("{0:N3}", CalibrationData.fHighVolts);
                                    if (CalibrationData.bUsed == false)
                                    {
                                        cell.ReadOnly = true;
                                    }
                                    else
                                    {
                                        cell.ReadOnly = false;
                                    }
                                }
                                break;
                            case eAnalogGridColumns.COLUMN_HIGHVALUE:
                                if (bReload == false) continue;
                                {
                                    cell.Value = string.Format("{0:N3}", CalibrationData.fHighValue);
                                    if (CalibrationData.bUsed == false)
                                    {
                                        cell.ReadOnly = true;
                                    }
                                    else
                                    {
                                        cell.ReadOnly = false;
                                    }

                                }
                                break;
                            // On reload the checkbox cell is only deselected; its checked value is
                            // not changed here.
                            case eAnalogGridColumns.COLUMN_CHECKBOX:
                                if (bReload == true)
                                {
                                    DataGridViewCheckBoxCell cbt = (DataGridViewCheckBoxCell)row.Cells[col];
                                    cbt.Selected = false;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Refreshes the misc grid for used items only. It appends a row while the grid has fewer
        /// rows than GetMiscUsed, and otherwise reuses the row at the item's list position. Each
        /// appended row also makes the grid taller by that row's height. Name and value are written
        /// only on reload; without reload, only the cell font, colour and alignment are reset.
        /// Returns false if any step throws.
        /// </summary>
        private bool UpdateMiscGridDisplay(DataGridView grd, bool bReload)
        {
            try
            {
                for (int i = 0; i < objCali.MiscList.Count; ++i)
                {
                    if (objCali.MiscList[i].bUsed == true)
                    {
                        DataGridViewRow row;
                        sMiscellaneous MiscData;
                        // Example: with 2 rows and GetMiscUsed of 3, the next used item gets a new
                        // row and the grid grows by its height; once 3 rows exist, items use row i
                        // directly.
                        if (grd.RowCount < objCali.GetMiscUsed())
                        {
                            int r = grd.Rows.Add();
                            row = (DataGridViewRow)grd.Rows[r];
                            grd.Height += row.Height;
                        }
                        else
                        {
                            // Reused rows are chosen by list index, so grid rows must follow
                            // MiscList order.
                            row = grd.Rows[i];
                        }
                        row.Visible = true;
                        MiscData = objCali.MiscList[i];
                        for (int col = 0; col < grd.ColumnCount; col++)
                        {
                            DataGridViewCell cell = row.Cells[col];
                            cell.Style.Font = new Font(grd.DefaultCellStyle.Font.FontFamily, 9, FontStyle.Bold);
                            cell.Style.BackColor = Color.White;
                            cell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                            switch ((eMiscGridColumns)col)
                            {
                                case eMiscGridColumns.COLUMN_CHANNELNAME:
                                    // On a non-reload call the styling above has already run
                                    // before this skip.
                                    if (bReload == false) continue;
                                    if (MiscData.bUsed)
                                    {
                                        cell.Value = MiscData.strName.ToString();
                                    }
                                    else
                                    {
                                        cell.Value = "N/A";
                                    }
                                    break;
                                case eMiscGridColumns.COLUMN_CHANNELVALUE:
                                    if (bReload == false) continue;
                                    {
                                        if (MiscData.bUsed)
                                        {
                                            cell.Value = MiscData.fValue.ToString();
                                        }
                                        else
                                        {
                                            cell.Value = "N/A";
                                        }
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Mechanical counterpart of UpdateMiscGridDisplay. It handles used beds only, appends rows
        /// up to GetMaxBedsUsed and otherwise takes the row at the list index. Bed number, name,
        /// roller diameter and teeth are written only on reload. Returns false if anything throws.
        /// </summary>
        private bool UpdateMechanicalGridDisplay(DataGridView grd, bool bReload)
        {
            try
            {
                for (int i = 0; i < objCali.MechList.Count; ++i)
                {
                    if (objCali.MechList[i].bUsed == true)
                    {
                        DataGridViewRow row;
                        sMechData MechData;
                        if (grd.RowCount < objCali.GetMaxBedsUsed())
                        {
                            int r = grd.Rows.Add();
                            row = (DataGridViewRow)grd.Rows[r];
                            grd.Height += row.Height;
                        }
                        else
                        {
                            row = grd.Rows[i];
                        }
                        row.Visible = true;
                        MechData = objCali.MechList[i];
                        for (int col = 0; col < grd.ColumnCount; col++)
                        {
                            DataGridViewCell cell = row.Cells[col];
                            cell.Style.Font = new Font(grd.DefaultCellStyle.Font.FontFamily, 9, FontStyle.Bold);
                            cell.Style.BackColor = Color.White;
                            cell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                            switch ((eMechanicalGridColumn)col)
                            {
                                case eMechanicalGridColumn.COLUMN_BEDNO:
                                    // The bed number is the list position plus 1, matching
                                    // PopulateMechGridWithValues.
                                    if (bReload == false) continue;
                                    if (MechData.bUsed)
                                    {
                                        int iBedNo = i + 1;
                                        cell.Value = iBedNo.ToString();
                                    }
                                    else
                                    {
                                        cell.Value = "N/A";
                                    }
                                    break;
                                case eMechanicalGridColumn.COLUMN_BEDNAME:
                                    if (bReload == false) continue;
                                    if (MechData.bUsed)
                                    {
                                        cell.Value = MechData.strBedName.ToString();
                                    }
                                    else
                                    {
                                        cell.Value = "N/A";
                                    }
                                    break;
                                case eMechanicalGridColumn.COLUMN_ROLLER_DIAMETER:
                                    {
                                        // The cell is made writable before the reload check, so a
                                        // non-reload pass also leaves the roller diameter and
                                        // teeth cells of used beds open for editing.
                                        cell.ReadOnly = false;
                                        if (bReload == false) continue;
                                        if (MechData.bUsed)
                                        {
                                            cell.Value = string.Format("{0}", MechData.fRollDiameter);
                                            cell.ReadOnly = false;
                                        }
                                        else
                                        {
                                            cell.Value = "N/A";
                                            cell.ReadOnly = true;
                                        }
                                    }
                                    break;
                                case eMechanicalGridColumn.COLUMN_NO_RETARDER_TEETH:
                                    {
                                        cell.ReadOnly = false;
                                        if (bReload == false) continue;
                                        if (MechData.bUsed)
                                        {
                                            cell.Value = string.Format("{0}", MechData.fRetarderNoOfTeeth);
                                            cell.ReadOnly = false;
                                        }
                                        else
                                        {
                                            cell.Value = "N/A";
                                            cell.ReadOnly = true;
                                        }
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Shows a warning box with the allowed range, so OutOfRange(-10, 10) reads "Should be
        /// between -10 and 10". It does not touch the edit itself, so callers cancel it.
        /// </summary>
        private void OutOfRange(int nMinValue, int nMaxValue)
        {

            string Message = "User Input is Out of Range. Should be between " + nMinValue + " and " + nMaxValue;
            MessageBoxButtons buttons = MessageBoxButtons.OK;
            MessageBoxIcon icons = MessageBoxIcon.Exclamation;
            string title = "Invalid User Input.";
            MessageBox.Show(Message, title, buttons, icons);
        }
        /// <summary>
        /// Checks an edit to the analog zero voltage, high voltage or high value cell and stores it
        /// in CalibrateList at the channel number shown in the row. Voltages must lie strictly
        /// between -10 and 10, and the high value has no range check. Text that cannot be
        /// converted, or any other failure, cancels the edit, which keeps the user in the cell.
        /// </summary>
        private void dataGridCalAnalog_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {

            int colindex = e.ColumnIndex;
            int rowindex = e.RowIndex;

            // Negative indexes come from header cells and are ignored.
            if ((rowindex < 0) || (colindex < 0))
            {
                return;
            }

            // Only the three calibration point columns are checked; edits to any other column pass
            // through unchecked.
            switch ((eAnalogGridColumns)colindex)
            {
                case eAnalogGridColumns.COLUMN_ZEROVOLTAGE:
                case eAnalogGridColumns.COLUMN_HIGHVOLTAGE:
                case eAnalogGridColumns.COLUMN_HIGHVALUE:
                    break;
                default:
                    return;
            }

            try
            {
                DataGridViewRow row = dataGridCalAnalog.Rows[rowindex];
                DataGridViewCell cell = row.Cells[colindex];
                // The channel number cell, not the row index, picks the CalibrateList entry, so
                // list positions must match channel numbers.
                DataGridViewCell cell0 = row.Cells[(int)eAnalogGridColumns.COLUMN_CHANNELNO];
                DataGridViewCheckBoxCell rbt = (DataGridViewCheckBoxCell)row.Cells[(int)eAnalogGridColumns.COLUMN_CHECKBOX];
                string strLast = cell.Value.ToString();

                // Read-only cells, such as the points of unused channels, are not stored.
                if (cell.ReadOnly == true) return;

                // e.FormattedValue holds the typed text. Convert.ToSingle reads it with the
                // current culture and throws on non-numeric text, which the catch turns into a
                // cancelled edit.
                float fCurrentValue = Convert.ToSingle(e.FormattedValue.ToString());
                string strChannelNo = cell0.Value.ToString();
                int ivalue = Convert.ToInt32(strChannelNo);

                // Save is disabled first and re-enabled only at the end, so a value rejected by a
                // range check returns with the button off.
                SetControlEnabled(btnSaveCal, false);

                switch ((eAnalogGridColumns)colindex)
                {
                    case eAnalogGridColumns.COLUMN_ZEROVOLTAGE:
                        {
                            // The bounds are exclusive: 9.99 is kept, while 10 or -10 shows the
                            // warning and cancels the edit.
                            if ((fCurrentValue >= 10) || (fCurrentValue <= -10))
                            {
                                OutOfRange(-10, 10);
                                e.Cancel = true;
                                return;
                            }
                            // Once accepted, the value and its modified flag go straight into
                            // CalibrateList.
                            objCali.CalibrateList[ivalue].fVoltageAtZero = fCurrentValue;
                            objCali.CalibrateList[ivalue].bModifiedFlag = true;
                            bLastSaveBtn = true;
                        }
                        break;
                    case eAnalogGridColumns.COLUMN_HIGHVOLTAGE:
                        {
                            if ((fCurrentValue >= 10) || (fCurrentValue <= -10))
                            {
                                OutOfRange(-10, 10);
                                e.Cancel = true;
                                return;
                            }
                            objCali.CalibrateList[ivalue].fHighVolts = fCurrentValue;
                            objCali.CalibrateList[ivalue].bModifiedFlag = true;
                            bLastSaveBtn = true;
                        }
                        break;
                    // The high value is stored without a range check.
                    case eAnalogGridColumns.COLUMN_HIGHVALUE:
                        {
                            objCali.CalibrateList[ivalue].fHighValue = fCurrentValue;
                            objCali.CalibrateList[ivalue].bModifiedFlag = true;
                            bLastSaveBtn = true;
                        }
                        break;
                }
                // bLastSaveBtn may already be true from an earlier edit; either way, save stays
                // off while bCalibrationStarted is set.
                if (bLastSaveBtn && !bCalibrationStarted)
                {
                    SetControlEnabled(btnSaveCal, true);
                }
            }
            catch (Exception err)
            {
                string test = " Error" + err.Message;
                // Any exception here, including unconvertible text or a null cell value, rejects
                // the edit.
                e.Cancel = true;

            }
        }

        /// <summary>
        /// An edited roller diameter or retarder teeth count is stored for the bed of its row and
        /// marks it modified, so SaveMechFile writes it; text that is not a number cancels the edit.
        /// </summary>
        private void dataGridCalMech_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Nothing is stored unless IsEditedNumber accepts the cell, and that method already
            // cancels non-numeric text.
            float fValue;
            if (!IsEditedNumber(dataGridCalMech, e, out fValue)) return;
            // The row index selects the bed, so grid rows must follow MechList order, as the
            // Populate and Update methods lay them out.
            sMechData objMech = objCali.MechList[e.RowIndex];
            // IsEditedNumber passes only writable cells, and the mech builders make only the
            // roller diameter and teeth cells writable, so the else branch covers the teeth
            // column.
            if ((eMechanicalGridColumn)e.ColumnIndex == eMechanicalGridColumn.COLUMN_ROLLER_DIAMETER)
                objMech.fRollDiameter = fValue;
            else
                objMech.fRetarderNoOfTeeth = fValue;
            // CalibrationEdited then records the unsaved change and enables save unless a
            // calibration is running.
            objMech.bModifiedFlag = true;
            CalibrationEdited();
        }

        /// <summary>
        /// An edited miscellaneous value is stored for the item of its row, for SaveMiscFile.
        /// </summary>
        private void dataGridCalMisc_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            float fValue;
            if (!IsEditedNumber(dataGridCalMisc, e, out fValue)) return;
            // The row index maps to the MiscList position, so grid rows must keep MiscList order.
            objCali.MiscList[e.RowIndex].fValue = fValue;
            objCali.MiscList[e.RowIndex].bModifiedFlag = true;
            CalibrationEdited();
        }

        /// <summary>
        /// True for a writable cell whose text is a number; other text cancels the edit.
        /// </summary>
        private bool IsEditedNumber(DataGridView grd, DataGridViewCellValidatingEventArgs e, out float fValue)
        {
            // fValue is an out parameter and must be set on every path; false returns leave it at
            // 0.
            fValue = 0;
            // Header cells and read-only cells return false without cancelling, so the edit is
            // accepted but not stored.
            if ((e.RowIndex < 0) || (e.ColumnIndex < 0) || grd.Rows[e.RowIndex].Cells[e.ColumnIndex].ReadOnly) return false;
            // TryParse uses the current culture, so "12.5" parses as 12.5 where the period is the
            // decimal mark.
            if (float.TryParse(e.FormattedValue.ToString(), out fValue)) return true;
            e.Cancel = true;
            return false;
        }

        /// <summary>
        /// Shared tail of the mech and misc validators: it marks unsaved changes with bLastSaveBtn
        /// and enables save only while no calibration is running.
        /// </summary>
        private void CalibrationEdited()
        {
            bLastSaveBtn = true;
            if (!bCalibrationStarted) SetControlEnabled(btnSaveCal, true);
        }

        /// <summary>
        /// Asks a yes/no question built from strRequest, so "values" gives "Do you want to save
        /// values?"; only No returns false.
        /// </summary>
        private bool RequestConfirmation(string strRequest)
        {
            string Message = "Do you want to save " + strRequest + "?";
            MessageBoxButtons buttons = MessageBoxButtons.YesNo;
            MessageBoxIcon icons = MessageBoxIcon.Exclamation;
            string title = "Save Modified Value?";
            DialogResult result;

            result = MessageBox.Show(Message, title, buttons, icons);
            if (result == DialogResult.No)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// CheckedChanged fires both when a radio button is checked and when it is cleared, so the
        /// guard refreshes only on the switch from used-only to show-all.
        /// </summary>
        private void RdoShowAll_CheckedChanged(object sender, EventArgs e)
        {
            if (bShowall == false)
            {
                bShowall = true;

                // Both refreshes run with bReload false, which keeps names and stored points. For
                // the analog grid, bCollectingData false also sets the button cells to the
                // not-collecting colour. The mechanical and misc grids are not refreshed here.
                UpdateAnalogGridDisplay(dataGridCalAnalog, false, false);
                UpdateDigitalGridDisplay(dataGridCalDigital, false);
            }

        }
        /// <summary>
        /// Mirror of RdoShowAll_CheckedChanged: it refreshes only when leaving show-all, which
        /// hides unused analog and digital rows.
        /// </summary>
        private void RdoShowUsed_CheckedChanged(object sender, EventArgs e)
        {
            if (bShowall == true)
            {
                bShowall = false;

                UpdateAnalogGridDisplay(dataGridCalAnalog, false, false);
                UpdateDigitalGridDisplay(dataGridCalDigital, false);
            }
        }

        /// <summary>
        /// Saves the set picked by btnSaveCal.Tag after a yes/no prompt. Analog and misc both write
        /// dyno.cal in the transfer directory, mechanical writes dyno.mec, and saveallconfig runs
        /// the putconfig function. The form is disabled during each save and re-enabled on every
        /// path after it. A failed file save logs and shows the message and returns with the button
        /// still enabled; a successful save, or an unrecognised tag, disables the button.
        /// </summary>
        private void btnSaveCal_Click(object sender, EventArgs e)
        {

            // Save the Current Cal Info to the Dyno.Cal file.
            string Message = "Do you want to save changes?";
            MessageBoxButtons buttons = MessageBoxButtons.YesNo;
            MessageBoxIcon icons = MessageBoxIcon.Exclamation;
            string strMessage = "";
            // Without a Tag there is no set to choose, and the button state stays as it is.
            if (btnSaveCal.Tag == null)
                return;

            bool brtn;

            //decode what was pressed

            switch (btnSaveCal.Tag.ToString())
            {
                case "tabAnalog":
                    {
                        string title = "Save Analog Configuration File.";
                        DialogResult result;
                        result = MessageBox.Show(Message, title, buttons,icons);
                        if (result == DialogResult.No)
                        {
                            return;
                        }

                        // Disabling the form blocks further input until SaveCalibrationFile
                        // returns.
                        this.Enabled = false;
                        string strtmpPathFileName = clsConfiguration.GetTransferDirectory() + "\\dyno.cal";
                        brtn = objCali.SaveCalibrationFile(strtmpPathFileName, ref strMessage);
                        // On failure strMessage carries the error text, which is both logged and
                        // shown, and the button stays enabled for another try.
                        if (!brtn)
                        {
                            objLogger.LogToFile(ref strMessage);
                            lblReturnData.Text = strMessage;
                            this.Enabled = true;
                            return;
                        }

                        lblReturnData.Text = "Calibration Files been have saved Successfully!";
                        bClearStatusTxt = true;
                        this.Enabled = true;
                        break;
                    }
                case "tabMisc":
                    {
                        string title = "Save Miscellaneous Configuration File.";
                        DialogResult result;
                        result = MessageBox.Show(Message, title, buttons, icons);
                        if (result == DialogResult.No)
                        {
                            return;
                        }
                        this.Enabled = false;
                        // Misc values are written through SaveMiscFile to the same dyno.cal name
                        // as the analog set.
                        string strtmpPathFileName = clsConfiguration.GetTransferDirectory() + "\\dyno.cal";
                        brtn = objCali.SaveMiscFile(strtmpPathFileName, ref strMessage);
                        if (!brtn)
                        {
                            objLogger.LogToFile(ref strMessage);
                            lblReturnData.Text = strMessage;
                            this.Enabled = true;
                            return;
                        }

                        lblReturnData.Text = "Calibration Files have been saved Successfully!";
                        bClearStatusTxt = true;
                        this.Enabled = true;
                        break;
                    }
                case "tabMechanical":
                    {
                        string title = "Save Mechanical Configuration File.";
                        DialogResult result;
                        result = MessageBox.Show(Message, title, buttons, icons);
                        if (result == DialogResult.No)
                        {
                            return;
                        }
                        this.Enabled = false;
                        // Mechanical data goes to its own file, dyno.mec.
                        string strtmpPathFileName = clsConfiguration.GetTransferDirectory() + "\\dyno.mec";
                        brtn = objCali.SaveMechFile(strtmpPathFileName, ref strMessage);
                        if (!brtn)
                        {
                            objLogger.LogToFile(ref strMessage);
                            lblReturnData.Text = strMessage;
                            this.Enabled = true;
                            return;
                        }

                        lblReturnData.Text = "Calibration Files have been saved Successfully!";
                        bClearStatusTxt = true;
                        this.Enabled = true;
                        break;
                    }
                case "saveallconfig":
                    {
                        strMessage = "";
                        bool bUnknownCommand = false;
                        this.Enabled = false;
                        // putconfig is run as a user function, and it can set strMessage and
                        // bUnknownCommand through their refs.
                        brtn = ProcessUserFunctionType("putconfig", ref strMessage, ref bUnknownCommand);
                        if (!brtn)
                        {
                            // The status text is set only when bUnknownCommand is false; either
                            // way the form is re-enabled and the save button stays enabled.
                            if (!bUnknownCommand) lblReturnData.Text = " Unknown Command Entered";
                            bClearStatusTxt = true;
                            this.Enabled = true;
                            return;
                        }
                        bClearStatusTxt = true;
                        this.Enabled = true;
                    }
                    break;
                default:
                    break;
            }
            // This is reached after a successful save, a successful saveallconfig or an
            // unrecognised tag, so save stays off until the next accepted edit.
            SetControlEnabled(btnSaveCal, false);
        }
    }
}

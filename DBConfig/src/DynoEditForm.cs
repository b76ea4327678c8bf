/*
 * Shows the registry's beds, each with the configuration items loaded by its 1-based bed number.
 * Each grid is bound to its entry in bedItems, so cell edits change the same items Save writes.
 * The one-argument constructor opens the form read-only with Save hidden. The static helpers at
 * the end build the panel, labels, buttons and item grids for both this form and DynoCreateForm.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DBConfig
{
    /// <summary>
    /// Shows each installed bed (registry type and serial number) with its configuration items.
    /// With editBeds the values can be changed and saved: the beds' configuration is written, a bed
    /// whose values no longer match its type becomes "Custom", and the registry is written back.
    /// </summary>
    public class DynoEditForm : Form
    {
        #region Private data
        private readonly Core core;
        private readonly int bedCount;
        private readonly BedItem[][] bedItems;
        #endregion

        public DynoEditForm(Core core) : this(core, false)
        {
        }

        public DynoEditForm(Core core, bool editBeds)
        {
            this.core = core;
            // The bed count is read from the registry once; the arrays and both loops depend on
            // it.
            bedCount = core.Reg.DynoBedCount;
            bedItems = new BedItem[bedCount][];

            Text = "Dyno Configuration";
            Size = new Size(520, 640);
            FlowLayoutPanel panel = NewPanel();
            panel.Controls.Add(NewLabel("lblCustomer", "Customer: " + core.Reg.CustomerName));
            for (int i = 0; i < bedCount; i++)
            {
                DynoRegistry.Bed bed = core.Reg.Beds[i];
                panel.Controls.Add(NewLabel("lblBed" + (i + 1), string.Format("Bed {0}: {1}   Serial Number: {2}",
                    i + 1, core.Database.LoadBedDescription(bed.TypeCode), bed.SerialNumber)));
                // Database bed numbers start at 1, array indexes at 0.
                bedItems[i] = core.Database.LoadConfigItems(i + 1);
                // The grid is read-only exactly when editing is off.
                panel.Controls.Add(NewItemGrid("gridBed" + (i + 1), bedItems[i], !editBeds));
            }

            Button btnSave = NewButton("btnSave", "Save", Save);
            btnSave.Visible = editBeds;
            panel.Controls.Add(btnSave);
            panel.Controls.Add(NewButton("btnClose", "Close", (s, e) => Close()));
            Controls.Add(panel);
        }

        private void Save(object sender, EventArgs e)
        {
            // Commits a pending cell edit into the bound item before saving.
            Validate();
            core.Database.SaveBedData(bedCount, bedItems);
            for (int i = 0; i < bedCount; i++)
            {
                DynoRegistry.Bed bed = core.Reg.Beds[i];
                // Only beds not already "Custom" are checked, by bed number, after the new data
                // has been saved.
                if (bed.TypeCode != "Custom" && !core.Database.ValidateBedType(i + 1, bed.TypeCode))
                {
                    core.LogInfo(string.Format("bed {0} configuration changed - registry set to 'Custom'", i + 1));
                    bed.TypeCode = "Custom";
                }
                foreach (BedItem item in bedItems[i])
                {
                    // The last matching item's value is the one kept in the registry.
                    if (DynoDb.IsRollerDiameter(item))
                        bed.RollerDiameter = item.Value;
                }
            }
            core.Reg.Write();
            core.LogInfo("bed configuration saved");
            Close();
        }

        #region Controls shared with DynoCreateForm
        internal static FlowLayoutPanel NewPanel()
        {
            return new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        }

        internal static Label NewLabel(string name, string text)
        {
            return new Label { Name = name, Text = text, AutoSize = true };
        }

        internal static Button NewButton(string name, string text, EventHandler onClick)
        {
            Button button = new Button { Name = name, Text = text };
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// A grid of the items' Description and Value; edits land in the items.
        /// </summary>
        internal static DataGridView NewItemGrid(string name, BedItem[] items, bool readOnly)
        {
            // AutoGenerateColumns is false, so only the two columns added below appear, whatever
            // properties BedItem has.
            DataGridView grid = new DataGridView
            {
                Name = name,
                Size = new Size(480, 200),
                AutoGenerateColumns = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                ReadOnly = readOnly
            };
            // Description is always read-only; in an editable grid only Value can change.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "Description", DataPropertyName = "Description", ReadOnly = true, Width = 300 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value", HeaderText = "Value", DataPropertyName = "Value", Width = 150 });
            // The grid binds to the array itself, so edits land in these item objects.
            grid.DataSource = items;
            return grid;
        }
        #endregion
    }
}

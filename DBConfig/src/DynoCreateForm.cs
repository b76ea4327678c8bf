/*
 * Builds a new installation step by step: choosing a dyno model runs BuildBeds, which rebuilds the
 * bed controls and resizes four per-bed arrays, and choosing a bed model runs LoadItems, which
 * fills that bed's item array and grid. Save reads those arrays by the same index. It first writes
 * the item data through the database, then copies each bed's code, serial number and roller
 * diameter into the registry beds, and finally writes the registry. All layout controls come from
 * the static helpers in DynoEditForm.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DBConfig
{
    /// <summary>
    /// Sets up a new installation: the dyno model (of the registry's dyno type), for each of its
    /// beds the bed model, serial number and data items, and the customer name. Save writes the
    /// beds' configuration and the registry.
    /// </summary>
    public class DynoCreateForm : Form
    {
        #region Private data
        private readonly Core core;
        private readonly ComboBox cmbModel;
        private readonly FlowLayoutPanel panelBeds;
        private readonly TextBox txtCustomer;
        /// <summary>
        /// cmbBeds, txtSerials, grids and bedItems are parallel arrays indexed by bed, always the
        /// same length; they start empty until a model is chosen.
        /// </summary>
        private ComboBox[] cmbBeds = new ComboBox[0];
        private TextBox[] txtSerials = new TextBox[0];
        private DataGridView[] grids = new DataGridView[0];
        private BedItem[][] bedItems = new BedItem[0][];
        #endregion

        public DynoCreateForm(Core core)
        {
            this.core = core;

            Text = "Dyno Installation";
            Size = new Size(520, 760);
            FlowLayoutPanel panel = DynoEditForm.NewPanel();
            panel.Controls.Add(DynoEditForm.NewLabel("lblModel", "Dyno model"));
            cmbModel = new ComboBox { Name = "cmbModel", DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
            cmbModel.Items.AddRange(core.Database.LoadDynoModels(core.Reg.DynoType));
            // Each new model choice discards every bed control and any items loaded or edited so
            // far.
            cmbModel.SelectedIndexChanged += (s, e) => BuildBeds((DynoModel)cmbModel.SelectedItem);
            panel.Controls.Add(cmbModel);

            panelBeds = new FlowLayoutPanel { Name = "panelBeds", FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
            panel.Controls.Add(panelBeds);

            panel.Controls.Add(DynoEditForm.NewLabel("lblCustomer", "Customer name"));
            txtCustomer = new TextBox { Name = "txtCustomer", Text = core.Reg.CustomerName, Width = 300 };
            panel.Controls.Add(txtCustomer);
            panel.Controls.Add(DynoEditForm.NewButton("btnSave", "Save", Save));
            panel.Controls.Add(DynoEditForm.NewButton("btnClose", "Close", (s, e) => Close()));
            Controls.Add(panel);
        }

        /// <summary>
        /// One bed choice, serial number and item grid for each bed the model, the program and the
        /// registry all allow.
        /// </summary>
        private void BuildBeds(DynoModel model)
        {
            // The smallest of three limits wins: a model with 3 beds, with MAX_BEDS at least 3 and
            // a registry bed count of 2, gives 2 beds.
            int count = Math.Min(Math.Min(model.BedCount, Core.MAX_BEDS), core.Reg.DynoBedCount);
            BedModel[] beds = core.Database.LoadBeds(model);
            panelBeds.Controls.Clear();
            cmbBeds = new ComboBox[count];
            txtSerials = new TextBox[count];
            grids = new DataGridView[count];
            bedItems = new BedItem[count][];
            for (int i = 0; i < count; i++)
            {
                // C# shares one for-loop variable across all iterations, so each handler captures
                // its own copy; capturing i would make every handler see count.
                int bed = i;
                panelBeds.Controls.Add(DynoEditForm.NewLabel("lblBed" + (i + 1), string.Format("Bed {0}", i + 1)));
                cmbBeds[i] = new ComboBox { Name = "cmbBed" + (i + 1), DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
                cmbBeds[i].Items.AddRange(beds);
                cmbBeds[i].SelectedIndexChanged += (s, e) => LoadItems(bed);
                panelBeds.Controls.Add(cmbBeds[i]);
                // The serial number is prefilled from the registry bed at the same index.
                txtSerials[i] = new TextBox { Name = "txtSerial" + (i + 1), Text = core.Reg.Beds[i].SerialNumber, Width = 300 };
                panelBeds.Controls.Add(txtSerials[i]);
                // The grid starts empty and editable; LoadItems later rebinds it to the items of
                // the chosen bed model.
                grids[i] = DynoEditForm.NewItemGrid("gridBed" + (i + 1), new BedItem[0], false);
                panelBeds.Controls.Add(grids[i]);
            }
        }

        private void LoadItems(int bed)
        {
            // bedItems[bed] stays null until this bed's model is chosen, and choosing another
            // model reloads the items, dropping edits made so far.
            bedItems[bed] = core.Database.LoadDataItems((BedModel)cmbBeds[bed].SelectedItem, true);
            grids[bed].DataSource = bedItems[bed];
        }

        private void Save(object sender, EventArgs e)
        {
            // Validate commits a cell still being edited into its item before the items are saved.
            Validate();
            // Every bed combo must have a selection, so every bedItems entry has been loaded by
            // LoadItems; Array.Exists is false on an empty array, so a model giving zero beds
            // passes.
            if (cmbModel.SelectedItem == null || Array.Exists(cmbBeds, c => c.SelectedItem == null))
            {
                MessageBox.Show("Select the dyno model and a bed for each bed", Text);
                return;
            }
            core.Database.SaveBedData(cmbBeds.Length, bedItems);
            for (int i = 0; i < cmbBeds.Length; i++)
            {
                DynoRegistry.Bed bed = core.Reg.Beds[i];
                bed.TypeCode = ((BedModel)cmbBeds[i].SelectedItem).BedCode;
                bed.SerialNumber = txtSerials[i].Text;
                foreach (BedItem item in bedItems[i])
                {
                    // If several items match, the last one's value ends up in the registry.
                    if (DynoDb.IsRollerDiameter(item))
                        bed.RollerDiameter = item.Value;
                }
            }
            core.Reg.CustomerName = txtCustomer.Text;
            core.Reg.Write();
            core.LogInfo(string.Format("installed {0} with {1} bed(s)", cmbModel.SelectedItem, cmbBeds.Length));
            Close();
        }
    }
}

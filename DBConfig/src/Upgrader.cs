/*
 * Runs the upgrade: it resets and refills the database bed data, then checks each bed against the
 * registry values and corrects the registry copy where they disagree. Both collaborators are
 * fetched from the shared Core on each access. The registry must already have been read and the
 * database opened, as the startup code does before calling DoUpgrade.
 */
using System;

using System.Windows.Forms;
using MiriTor.Utilities;


namespace DBConfig
{
    public class Upgrader
    {
        private readonly Core core;

        private DynoDb    db  { get {return core.Database;} }

        private DynoRegistry reg { get { return core.Reg; } }


        public Upgrader(Core core)
        {
            this.core = core;
        }

        private bool ValidateBed(int bedNumber, bool bSilent)
        {
            // Bed is a class, so the changes below alter the object held in the registry's array,
            // and Write later saves them.
            DynoRegistry.Bed bedreg = reg.Beds[bedNumber - 1];

            bool bResult = true;
            // A bed already marked "Custom" skips the type check.
            if (bedreg.TypeCode != "Custom")
            {
                if (!db.ValidateBedType(bedNumber, bedreg.TypeCode))
                {
                    if (!bSilent)
                    {
                        MessageBox.Show(string.Format("Bed {0} configuration does not match Registry Type - \nSetting registry to 'Custom'", bedNumber));
                    }
                    core.LogInfo(string.Format("bed {0} configuration mismatch - registry set to 'Custom'", bedNumber));
                    bedreg.TypeCode = "Custom";
                    bResult = false;
                }
            }


            double dConfigDiameter = db.GetConfigRollerDiameter(bedNumber);
            // Allows a relative difference of 0.01%: a registry diameter of 100 accepts database
            // values from 99.99 to 100.01, while a registry diameter of 0 accepts only exactly 0.
            if ((dConfigDiameter < bedreg.RollerDiameter * 0.9999) ||
                (dConfigDiameter > bedreg.RollerDiameter * 1.0001))
            {
                if (!bSilent)
                {
                    MessageBox.Show(string.Format("Bed {0} Roller Diameter does not match Registry - \nSetting registry to '{1:g}'", bedNumber, dConfigDiameter));
                }
                core.LogInfo(string.Format("bed {0} Roller Diameter mismatch - registry set to {1:g}", bedNumber, dConfigDiameter));
                bedreg.RollerDiameter = dConfigDiameter;
                bResult = false;
            }

            return bResult;
        }


        public void DoUpgrade(bool bSilent)
        {
            core.LogInfo("starting upgrade");

            core.LogInfo("clearing bed config");
            // Validation runs after these two calls so that it compares the registry against the
            // database state they leave.
            db.ClearBedConfig();

            core.LogInfo("Copying const to bed data");
            db.CopyXrefToBedConfig();

            core.LogInfo("validating bed data against registry");
            bool bValid = ValidateBed(1, bSilent);
            if (reg.DynoBedCount > 1)
            {
                // The &= operator still calls ValidateBed for bed 2 when bed 1 failed, so both
                // beds are checked and corrected.
                bValid &= ValidateBed(2, bSilent);
            }

            // The registry is written only when a value changed; Write also saves the customer
            // name unchanged.
            if (!bValid)
            {
                core.LogInfo("updating registry");
                reg.Write();
            }

            core.LogInfo("upgrade completed");
        }

    }
}

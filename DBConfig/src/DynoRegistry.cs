/*
 * Loads dyno settings from one HKLM registry key into fields and exposes them through read-only
 * properties plus a settable customer name. It can write the customer name and bed data back. The
 * constructor picks the key path, and Read fills the fields and one or two Bed records. Write
 * needs a prior Read, since the beds array starts with null entries. Both the bed count and the
 * bed type are derived from the single dyno type code.
 */
using System;
using Microsoft.Win32;

namespace DBConfig
{
    public class DynoRegistry
    {
        /// <summary>
        /// Kept as a full path because Registry.GetValue and SetValue take one; the constructor may
        /// replace it with the Wow6432Node path.
        /// </summary>
        private readonly string RegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\MiriTor\Dyno";

        private string dbPath = null;
        private string dbName = null;
        private string dynoType = null;
        private string dynoModel = null;
        private string logFile = null;
        private string customerName = null;

        /// <summary>
        /// Index 0 holds bed 1; index 1 holds bed 2 and stays null unless the dyno type is "4".
        /// </summary>
        private Bed[] beds = new Bed[2];

        /// <summary>
        /// Plain holder for one bed's registry values; callers such as the upgrade step change
        /// these fields in place and then call Write.
        /// </summary>
        public class Bed
        {
            public string TypeCode;
            public string SerialNumber;
            public double RollerDiameter;
        }


        /// <summary>
        /// Probes the native path first; if it is absent but the Wow6432Node copy exists, all later
        /// reads and writes go there. If neither exists, RegKey keeps the native path and GetValue
        /// returns null for every value.
        /// </summary>
        public DynoRegistry()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MiriTor\Dyno");
            if (key == null)
            {
                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\MiriTor\Dyno");
                if (key != null)
                {
                    RegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\MiriTor\Dyno";
                }
            }
        }

        public string DbPath
        {
            get { return dbPath; }
        }
        public string DbName
        {
            get { return dbName; }
        }
        public string LogFileName
        {
            get { return logFile; }
        }
        public string DynoType
        {
            get { return dynoType; }
        }
        public string BedType
        {
            get 
            {
                // Codes "2" and "4" share bed type "C"; any other code, including null, yields
                // null.
                switch (dynoType)
                {
                    case "2": return "C";
                    case "4": return "C";
                    case "m": return "M";
                    case "e": return "E";     // Engine Dyno
                    case "q": return "Q";
                }
                return null;
            }
        }
        public int DynoBedCount
        {
            get
            {
                // Only type "4" has a second bed; every other code, including an unread or unknown
                // type, counts as one.
                if (dynoType == "4") return 2;
                return 1;
            }
        }

        public bool DynoIsEngine
        {
            get { return dynoType == "e"; }
        }

        public string CustomerName
        {
            get { return customerName; }
            set { customerName = value; }
        }

        public Bed[] Beds
        {
            get { return beds; }
        }



        /// <summary>
        /// Reads the three "Bed N ..." values and wraps any failure in an exception naming the key
        /// path and the value name.
        /// </summary>
        private Bed ReadBed(int bedNumber)
        {
            Bed data = new Bed();
            string key = null;

            string errormessage = "Error reading registry key {0}\r\n{1}";
            try
            {
                key = string.Format("Bed {0} Serial Number", bedNumber);
                data.SerialNumber = (string)Registry.GetValue(RegKey, key, null);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format(errormessage, RegKey, key), ex);
            }

            try
            {
                key = string.Format("Bed {0} Type", bedNumber);
                data.TypeCode = (string)Registry.GetValue(RegKey, key, null);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format(errormessage, RegKey, key), ex);
            }

            string sDiameter = null;
            try
            {
                key = string.Format("Bed {0} Roller Diameter", bedNumber);
                // GetValue returns null for an absent value, so ToString throws and the catch
                // below reports the missing diameter; numeric registry values are accepted because
                // ToString turns them into text.
                sDiameter = Registry.GetValue(RegKey, key, null).ToString(); 
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format(errormessage, RegKey, key), ex);
            }

            data.RollerDiameter = 0.0;
            if (!string.IsNullOrEmpty(sDiameter))
            {
                // TryParse sets the field to zero on failure, so unparsable text leaves
                // RollerDiameter at 0.
                double.TryParse(sDiameter, out data.RollerDiameter);
            }

            return data;
        }


        private void WriteBed(int bedNumber)
        {
            // Bed numbers are 1-based; bedNumber 2 maps to beds[1].
            Bed data = Beds[bedNumber - 1];

            Registry.SetValue(RegKey, String.Format("Bed {0} Serial Number", bedNumber), data.SerialNumber);
            Registry.SetValue(RegKey, String.Format("Bed {0} Type", bedNumber), data.TypeCode);
            // Stored as text in "g" form, which ReadBed parses back with double.TryParse under the
            // same current culture.
            Registry.SetValue(RegKey, String.Format("Bed {0} Roller Diameter", bedNumber), data.RollerDiameter.ToString("g"));
        }


        public bool Read()
        {
            dbPath   = (string)Registry.GetValue(RegKey, "Database Path", null);
            dbName   = (string)Registry.GetValue(RegKey, "Database Schema", null);
            dynoType = (string)Registry.GetValue(RegKey, "Dyno Type", null);
            // Model and customer fall back to empty text and the log file to a fixed path, but
            // GetValue ignores these defaults and returns null when the key itself is missing.
            dynoModel = (string)Registry.GetValue(RegKey, "Dyno Model", "");
            logFile  = (string)Registry.GetValue(RegKey, "Log File", @"c:\DynoData\System.log");
            customerName = (string)Registry.GetValue(RegKey, "Customer Name", "");

            beds[0] = ReadBed(1);
            // DynoBedCount depends on dynoType, so the type must be read before this line.
            if (DynoBedCount > 1) beds[1] = ReadBed(2);

            // Only the database path, schema and dyno type decide the result; the bed values do
            // not.
            return ((dbPath != null) && (dbName != null) && (dynoType != null));
        }

        public void Write()
        {
            // Only the customer name and bed values are saved; the other settings are never
            // written here.
            Registry.SetValue(RegKey, "Customer Name", customerName);

            WriteBed(1);
            if (DynoBedCount > 1)
            {
                WriteBed(2);
            }
        }



    }
}

/*
 * Reads and writes a dyno's settings as values under one registry key. Read loads the paths,
 * database settings, dyno type and model, log file, customer name and bed settings. The derived
 * properties give only defaults until Read has run. Read reports success only when the database
 * path, schema and dyno type were all found. Write saves back just the customer name and the beds,
 * and uses the same bed-count rule as Read, so it writes the beds Read filled.
 */
using System;

namespace DynoConfigurator
{
    public class DynoRegistry
    {
        /// <summary>
        /// The key is a full path with the hive first, as the static Registry.GetValue and SetValue
        /// calls expect.
        /// </summary>
        private const string RegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\MiriTor\\Dyno";
        
        private string dataPath;
        private string dbPath;
        private string dbName;
        private string dynoType;
        private string dynoModel;
        private string logFile;
        private string customerName;
        /// <summary>
        /// Slot two is filled only for type "4"; for other types it stays null and Write never
        /// reads it.
        /// </summary>
        private Bed[] beds = new Bed[2];

        // Helper reading, beginning with data path because it needs to be done before we can read the log file
        public static string GetDataPath(string defaultValue)
        {
            // Being static, this works without an instance or a prior Read. The default comes back
            // when the value is absent, but a missing key gives null.
            return (string)Microsoft.Win32.Registry.GetValue(RegKey, "Data Directory", defaultValue);
        }

        public class Bed
        {
            public string TypeCode;
            public string SerialNumber;
            public double RollerDiameter;
        }

        public string DbPath { get { return dbPath; } }
        public string DataPath { get { return dataPath; } }
        public string DbName { get { return dbName; } }
        public string LogFileName { get { return logFile; } }
        public string DynoType { get { return dynoType; } }
        /// <summary>
        /// Both wheel-drive types share bed letter "C"; a null or unknown type gives null.
        /// </summary>
        public string BedType { get {
            switch (dynoType)
            {
                case "2":
                case "4":
                    return "C";
                case "m":
                    return "M";
                case "e":
                    return "E";
                case "q":
                    return "Q";
                default:
                    return null;
            }
        } }

        /// <summary>
        /// Only type "4" counts as two beds; any other type, null included, counts as one.
        /// </summary>
        public int DynoBedCount { get { return dynoType == "4" ? 2 : 1; } }
        public bool DynoIsEngine { get { return dynoType == "e"; } }
        public string ModelString { get
        { 
            switch(dynoModel)
            {
                case "DT":
                    return "ObnoMex";
                case "DD":
                    return "MiriTor";
                default:
                    return "Unknown";
            }
        } }

        public string TypeString { get
        {
            switch (dynoType)
            {
                case "2":
                    return "2WD";
                case "4":
                    return "4WD";
                case "m":
                    return "Motorcycle";
                case "e":
                    return "Engine";
                case "q":
                    return "Quadra";
                default:
                    return "?";
            }
        } }

        /// <summary>
        /// With model "" and type "m" this gives "Unknown Motorcycle dyno ", trailing space
        /// included.
        /// </summary>
        public string DynoDescription { get { return string.Format("{0} {1} dyno ", ModelString, TypeString); } }
        public string CustomerName { get { return customerName; } set { customerName = value; } }
        public Bed[] Beds { get { return beds; } }

        private Bed ReadBed(int bedNumber)
        {
            Bed bed = new Bed();
            
            bed.SerialNumber = (string)Microsoft.Win32.Registry.GetValue(RegKey, string.Format("Bed {0} Serial Number", bedNumber), null);
            bed.TypeCode = (string)Microsoft.Win32.Registry.GetValue(RegKey, string.Format("Bed {0} Type", bedNumber), null);
            // Convert.ToString accepts a value stored as a number as well as a string, and turns a
            // missing value into an empty string.
            string rds = Convert.ToString(Microsoft.Win32.Registry.GetValue(RegKey, string.Format("Bed {0} Roller Diameter", bedNumber), null));

            bed.RollerDiameter = 0;
            if (!string.IsNullOrEmpty(rds))
            {
                // Parsing uses the current culture, and a failed parse leaves the diameter at 0.
                double.TryParse(rds, out bed.RollerDiameter);
            }

            return bed;
        }

        private void WriteBed(int bedNumber)
        {
            // The bed number is one-based, and the slot must already hold a bed, so Read has to
            // run first.
            Bed bed = Beds[bedNumber - 1];

            Microsoft.Win32.Registry.SetValue(RegKey, string.Format("Bed {0} Serial Number", bedNumber), bed.SerialNumber);
            Microsoft.Win32.Registry.SetValue(RegKey, string.Format("Bed {0} Type", bedNumber), bed.TypeCode);
            // The "g" format round-trips through the TryParse in ReadBed when both run under the
            // same culture.
            Microsoft.Win32.Registry.SetValue(RegKey, string.Format("Bed {0} Roller Diameter", bedNumber), bed.RollerDiameter.ToString("g"));
        }

        public bool Read()
        {
            dataPath = (string)Microsoft.Win32.Registry.GetValue(RegKey, "Data Directory", null);
            
            dbPath = (string)Microsoft.Win32.Registry.GetValue(RegKey, "Database Path", null);
            dbName = (string)Microsoft.Win32.Registry.GetValue(RegKey, "Database Schema", null);

            dynoType = (string)Microsoft.Win32.Registry.GetValue(RegKey, "Dyno Type", null);
            dynoModel = (string)Microsoft.Win32.Registry.GetValue(RegKey, "Dyno Model", "");
            logFile = (string)Microsoft.Win32.Registry.GetValue(RegKey, "Log File", @"c:\DynoData\System.log");

            customerName = (string)Microsoft.Win32.Registry.GetValue(RegKey, "Customer Name", "");
            beds[0] = ReadBed(1);
            // This must follow the read of the type, because DynoBedCount is derived from it.
            if (DynoBedCount > 1)
            {
                beds[1] = ReadBed(2);
            }

            // The model, log file, customer name and beds do not affect the result.
            return dbPath != null && dbName != null && dynoType != null;
        }

        public void Write()
        {
            Microsoft.Win32.Registry.SetValue(RegKey, "Customer Name", customerName);

            WriteBed(1);
            if (DynoBedCount > 1)
            {
                WriteBed(2);
            }
        }
    }
}

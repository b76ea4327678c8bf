using System;
using System.Data;
using System.Globalization;
using System.Windows.Forms;

using SqlLiteWrapper;

namespace DBConfig
{
    public class DynoDb
    {
        readonly SQLite db;  // readonly means the pointer to SQLite cannot be changed

        public DynoDb()
        {
            this.db = new SQLite();
        }   // ctor

        /// <summary>
        /// The finalizer closes the database only if it is still open, so calling Close before it
        /// is harmless.
        /// </summary>
        ~DynoDb()
        {
            if (this.db.IsDbOpen())
                this.db.CloseDatabase();

        }   // dtor

        public void Close()
        {
            if (this.db.IsDbOpen())
                this.db.CloseDatabase();

        }   // Close

        /// <summary>
        /// Escape a value for use inside a quoted SQL string literal
        /// </summary>
        /// <param name="value">the raw value</param>
        /// <returns>the value with single quotes doubled</returns>
        private static string Quote(string value)
        {
            // Single quotes are doubled, so it's becomes it''s inside a quoted literal. A null
            // result formats as an empty string in string.Format.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Perform an SQL query on a database table that will
        /// represent DynoModel objects
        /// </summary>
        /// <param name="query">the SQL string</param>
        /// <returns>an array of DynoModel objects
        private DynoModel[] DoLoadModels(string query)
        {
            DataTable dt;
            DynoModel[] dynoModels;

            dt = this.db.ExecuteQuery(query);
            dynoModels = new DynoModel[dt.Rows.Count];

            int i = 0;
            foreach (DataRow row in dt.Rows)
            {
                // DoEvents lets the Windows Forms message loop run while rows are converted, so
                // the UI stays responsive during long loads. It also means UI events can run in
                // the middle of this method.
                Application.DoEvents();
                dynoModels[i++] = new DynoModel(row);
            }

            dt.Dispose();
            return dynoModels;

        }   // DoLoadModels

        /// <summary>
        /// Load configurations of dynos that match the supplied criteria
        /// </summary>
        /// <param name="dynoType">dyno type (EPS, HYDRAULIC etc)</param>
        /// <returns>array of dyno models</returns>
        public DynoModel[] LoadDynoModels(string dynoType)
        {
            DynoModel[] dynoModels;

            string query = string.Format(
                "SELECT * FROM sys_dyno_models WHERE DynoType='{0}' ORDER BY SortOrder",
                Quote(dynoType));

            dynoModels = this.DoLoadModels(query);
            return dynoModels;

        }   // LoadDynoModels
        
        /// <summary>
        /// Load configurations of dynos that match the supplied criteria
        /// </summary>
        /// <param name="dynoType">dyno type (EPS, HYDRAULIC etc)</param>
        /// <param name="model"> model for the bed to test</param>
        /// <returns>matching dynos</returns>
        public DynoModel[] LoadDynoModels(string dynoType, BedModel model)
        {
            DynoModel[] dynoModels;

            string query = string.Format(
                "SELECT * FROM sys_dyno_models WHERE DynoType='{0}' AND BedType='{1}' AND DynoCode='{2}'  ORDER BY SortOrder",
                Quote(dynoType),
                Quote(model.BedType),
                Quote(model.DynoCode));

            dynoModels = this.DoLoadModels(query);
            return dynoModels;

        }   // LoadDynoModels

        private BedModel[] DoLoadBeds(string query)
        {
            DataTable dt;
            BedModel[] beds;

            dt = this.db.ExecuteQuery(query);
            beds = new BedModel[dt.Rows.Count];

            int i = 0;
            foreach (DataRow row in dt.Rows)
            {
                Application.DoEvents();
                beds[i++] = new BedModel(row);
            }

            dt.Dispose();
            return beds;

        }   // DoLoadBeds

        public BedModel LoadBed(string bedCode)
        {
            BedModel bed;

            string query = string.Format("SELECT * FROM sys_bed_models WHERE BedCode='{0}' LIMIT 1",
                Quote(bedCode));

            DataTable dt = this.db.ExecuteQuery(query);
            using (dt)
            {
                // A missing bed code returns null. Callers must check for it.
                if (dt.Rows.Count < 1)
                    return null;

                bed = new BedModel(dt.Rows[0]);
                return bed;
            }

        }   // LoadBed

        /// <summary>
        /// Load only the description of the bed
        /// </summary>
        /// <param name="bedCode">bed code to look up</param>
        /// <returns>the description</returns>
        public string LoadBedDescription(string bedCode)
        {
            string query = string.Format("SELECT description FROM sys_bed_models WHERE BedCode='{0}' LIMIT 1",
                Quote(bedCode));

            DataTable dt = this.db.ExecuteQuery(query);
            using (dt)
            {
                // When no description is found, the bed code itself is returned, so callers always
                // get displayable text.
                if (dt.Rows.Count < 1)
                    return bedCode;
                
                return dt.Rows[0][0].ToString();
            }

        }   // LoadBedDescription

        /// <summary>
        /// Load configurations of beds that match the supplied criteria
        /// </summary>
        /// <param name="bedType">bed type (EPS, HYDRAULIC etc)</param>
        /// <returns>array of beds</returns>
        public BedModel[] LoadBeds(string bedType)
        {
            string query = string.Format(
                "SELECT * FROM sys_bed_models WHERE BedType='{0}' ORDER BY SortOrder",
                Quote(bedType));

            return this.DoLoadBeds(query);

        }   // LoadBeds

        /// <summary>
        /// Load configurations of beds that match the supplied criteria
        /// </summary>
        /// <param name="bedType">bed type (EPS, HYDRAULIC etc)</param>
        /// <param name="dynoModel">the dyno model to test against</param>
        /// <returns>the beds agaianst which the model can be tested</returns>
        public BedModel[] LoadBeds(string bedType, string dynoModel)
        {
            string query = string.Format(
                "SELECT * FROM sys_bed_models WHERE BedType='{0}' AND DynoModel='{1}' ORDER BY SortOrder",
                Quote(bedType),
                Quote(dynoModel));

            return this.DoLoadBeds(query);

        }   // LoadBeds

        // LoadBeds - overloaded method
        /// <summary>
        /// Load configurations of beds that match the supplied criteria
        /// </summary>
        /// <param name="dynoModel">dyno model</param>
        /// <returns>the beds that can be tested</returns>
        public BedModel[] LoadBeds(DynoModel dynoModel)
        {
            string query;
            // A dyno code of "*" matches beds of the type with any dyno code.
            if (dynoModel.DynoCode == "*")
            {
                query = string.Format(
                    "SELECT * FROM sys_bed_models WHERE BedType='{0}' ORDER BY SortOrder",
                    Quote(dynoModel.BedType));
            }
            else
            {
                query = string.Format(
                    "SELECT * FROM sys_bed_models WHERE BedType='{0}' AND DynoCode='{1}' ORDER BY SortOrder",
                    Quote(dynoModel.BedType),
                    Quote(dynoModel.DynoCode));
            }

            return this.DoLoadBeds(query);

        }   // LoadBeds

        private BedItem[] doLoadItems(string query)
        {
            DataTable dt = this.db.ExecuteQuery(query);

            BedItem[] items = new BedItem[dt.Rows.Count];
            int i = 0;
            foreach (DataRow row in dt.Rows)
            {
                Application.DoEvents();
                items[i++] = new BedItem(row);
            }

            dt.Dispose();
            return items;
        }

        /// <summary>
        /// Load the configuration items for the specified bed
        /// </summary>
        /// <param name="bed">the bed to load</param>
        /// <param name="loadDefaults">
        ///     true to load defaults from sys_field_defs (no values)
        ///     false to load actual values for the bed from sys_bed_data
        /// </param>
        /// <returns>the configuration items</returns>
        public BedItem[] LoadDataItems(BedModel bed, bool loadDefaults)
        {
            string query;

            if (loadDefaults)
            {
                // The LEFT JOIN returns every field definition, with a null Value where the bed
                // has no data row. This gives the full list of fields for a new bed.
                query = string.Format(
                    "SELECT '{0}' AS BedCode, sys_field_defs.*, Value FROM (sys_field_defs LEFT JOIN (SELECT * FROM sys_bed_data WHERE BedCode='{0}') T2 ON T2.Field = sys_field_defs.Field) ORDER BY sys_field_defs.SortOrder",
                    Quote(bed.BedCode));
            }
            else
            {
                // The inner JOIN returns only the fields that have stored data for this bed. In
                // both queries the bed code is selected back as a literal so each row carries it.
                query = string.Format(
                    "SELECT '{0}' AS BedCode, sys_field_defs.*, Value FROM (sys_field_defs JOIN (SELECT * FROM sys_bed_data WHERE BedCode='{0}') T2 ON T2.Field = sys_field_defs.Field) ORDER BY sys_field_defs.SortOrder",
                    Quote(bed.BedCode));
            }

            return this.doLoadItems(query);

        }   // LoadDataItems

        /// <summary>
        /// Load the configuration items for the specified bed
        /// </summary>
        /// <param name="bedNumber">the bed number to load (0-16)</param>
        /// <returns>the configuration items</returns>
        public BedItem[] LoadConfigItems(int bedNumber)
        {
            // The bed code is selected as an empty literal because config rows are keyed by bed
            // number, not by bed code. Only fields with a config row are returned.
            string query = string.Format(
                "SELECT '' AS BedCode, sys_field_defs.*, Value FROM (sys_field_defs JOIN (SELECT * FROM sys_bed_config WHERE BedNumber='{0}') T2 ON T2.Field = sys_field_defs.Field) ORDER BY sys_field_defs.SortOrder",
                bedNumber);

            return this.doLoadItems(query);

        }   // LoadConfigItems

        /// <summary>
        /// Open a database file specified by a full path name
        /// </summary>
        /// <param name="fullPathName">path to the file being loaded</param>
        public void OpenDatabase(string fullPathName)
        {
            this.db.OpenDatabase(fullPathName);

        }   // OpenDatabase

        public static bool IsRollerDiameter(BedItem item)
        {
            return (item.Field == "RollerDiameter");

        }   // IsRollerDiameter

        public DataTable ExecuteQuery(string sql)
        {
            return this.db.ExecuteQuery(sql);
        }

        public void ExecuteNonQuery(string sql)
        {
            this.db.ExecuteNonQuery(sql);
        }

        private void SaveBedConfig(int bedNumber, BedItem[] items)
        {
            // The bed's rows are deleted first, so after the loop the table holds exactly the
            // given items for this bed.
            string sql = string.Format("DELETE FROM sys_bed_config WHERE BedNumber={0}",
                bedNumber);
            this.db.ExecuteNonQuery(sql);

            // The "g8" format keeps 8 significant digits. For example, 123.456789 is stored as
            // '123.45679', which is one reason ValidateBedType compares with tolerances.
            const string insertStr = "INSERT INTO sys_bed_config VALUES ({0},'{1}','{2:g8}')";
            foreach (BedItem item in items)
            {
                sql = string.Format(CultureInfo.InvariantCulture, insertStr,
                    bedNumber,
                    item.Field,
                    item.Value);

                this.db.ExecuteNonQuery(sql);
            }

        }   // saveBedConfig

        public void ClearBedConfig()
        {
            this.db.ExecuteNonQuery("DELETE FROM sys_bed_config");
        }

        public void CopyBedConfigToXref()
        {
            // let the DB do all the work here

            string query = "SELECT sys_bed_config.Value, sys_field_xref.* FROM sys_field_xref LEFT JOIN sys_bed_config ON sys_bed_config.Field = sys_field_xref.Field AND sys_bed_config.BedNumber = sys_field_xref.BedNumber";

            using (DataTable xref = this.db.ExecuteQuery(query))
            {
                foreach (DataRow row in xref.Rows)
                {
                    Application.DoEvents();

                    string tableName = row["TableName"].ToString();
                    string fieldName = row["FieldName"].ToString();
                    string selectString = row["SelectString"].ToString();

                    // The table, column and condition are taken from the xref row and inserted
                    // into the SQL unquoted, so each xref row must hold valid SQL fragments.
                    query = string.Format("SELECT {0} FROM {1} WHERE {2}",
                        fieldName, tableName, selectString);

                    using (DataTable dt = this.db.ExecuteQuery(query))
                    {
                        // Each xref row must address exactly one target row. More than one row
                        // throws, and none skips the row without writing.
                        if (dt.Rows.Count > 1)
                            throw new ApplicationException("Invalid xref - more than one row found for " + query);

                        if (dt.Rows.Count > 0)
                        {
                            double value = 0.0;
                            if (! row.IsNull(0))
                                value = Convert.ToDouble(row[0]);

                            // The value is written with the "g" format, the shortest round-trip
                            // general form. For example, 0.5 is written as '0.5'.
                            string updateSql = string.Format(CultureInfo.InvariantCulture,
                                "UPDATE {0} SET {1}='{2:g}' WHERE {3}",
                                tableName,
                                fieldName,
                                value,
                                selectString);

                            this.db.ExecuteQuery(updateSql);
                        }
                    }
                }
            }
        }

        public void CopyXrefToBedConfig()
        {
            // let the DB do all the work here

            string query = "SELECT * FROM sys_field_xref";

            using (DataTable xref = this.db.ExecuteQuery(query))
            {
                foreach (DataRow row in xref.Rows)
                {
                    Application.DoEvents();

                    string tableName = row["TableName"].ToString();
                    string fieldName = row["FieldName"].ToString();
                    string selectString = row["SelectString"].ToString();

                    string field = row["Field"].ToString();
                    string bedNumber = row["BedNumber"].ToString();

                    query = string.Format("SELECT {0} FROM {1} WHERE {2}",
                        fieldName, tableName, selectString);

                    using (DataTable dt = this.db.ExecuteQuery(query))
                    {
                        // A value is copied only when exactly one source row matches. A target
                        // that matches none or several is skipped without error.
                        if (dt.Rows.Count == 1)
                        {
                            double value = Convert.ToDouble(dt.Rows[0][0]);

                            string insertSql = string.Format(CultureInfo.InvariantCulture,
                                "INSERT INTO sys_bed_config VALUES ({0},'{1}',{2:g})",
                                bedNumber,
                                field,
                                value);

                            this.db.ExecuteNonQuery(insertSql);
                        }

                    }

                }   // foreach

            }   // using

        }

        /// <summary>
        /// check if a bed with the given bed code is valid
        /// for a bed configuration
        /// 
        /// valid if all bed config parameters equal the bed data parameters or
        /// if the bed data parameter doesn't exist and the bed config parameter is zero
        /// </summary>
        /// <param name="bedNumber">bed number in the config table</param>
        /// <param name="bedCode">bed code</param>
        /// <returns>true if they match</returns>
        public bool ValidateBedType(int bedNumber, string bedCode)
        {
            // a left outer join will return a null in the right 
            // table if there is no row in the join matching the join condition

            string sql = 
                @"SELECT cfg.Field, cfg.Value, data.Value AS data_val 
                             FROM sys_bed_config AS cfg LEFT OUTER JOIN 
                            (SELECT * FROM sys_bed_data WHERE BedCode='{0}') AS data 
                            ON cfg.Field = data.Field WHERE cfg.BedNumber='{1}'";

            // The bed code is escaped, but the bed number is an int and goes in as is. The data
            // query is filtered by bed code before the join, so a field with no data row for this
            // bed yields a null data_val rather than dropping the config row.
            sql = string.Format(@sql, Quote(bedCode), bedNumber);

            using (DataTable dt = this.db.ExecuteQuery(sql))
            {
                foreach (DataRow row in dt.Rows)
                {
                    Application.DoEvents();

                    // Every config row is checked, so one out-of-tolerance field rejects the whole
                    // bed. An empty config table for this bed number passes with no checks.
                    double valBedConfig = Convert.ToDouble(row[1]);

                    // check bed data is null --
                    // if it is and bed config is zero we're okay, otherwise fail
                    if (row[2] is DBNull)
                    {
                        // A config value of zero is accepted when the bed has no data row for that
                        // field. Any other value with no matching data row fails.
                        if (valBedConfig == 0.0)
                            continue;

                        return false;
                    }

                    double valBedData = Convert.ToDouble(row[2]);
                    // An exact match passes for every field, including those in the default
                    // branch, which accept nothing else.
                    if (valBedConfig == valBedData)
                        continue;

                    // the chances are that the numbers won't match exactly
                    // this is because IEEE floating point representation cannot
                    // represent all decimal numbers exactly
                    // eg 100.0 in 32 bit floating point = 100.00001220703125 etc
                    //
                    // need an epsilon test
                    // and possible fudge factor depending on what we're checking
                    // eg the roller diameter may be off by as much as 1%

                    // check signs first
                    if (Math.Sign(valBedConfig) != Math.Sign(valBedData))
                        return false;

                    // anything times zero will be zero
                    // the ratio will be undefined
                    if (valBedConfig == 0.0 || valBedData == 0.0)
                        return false;

                    // calculate the ratio - best if it is 1.0
                    double ratio = valBedConfig / valBedData;

                    switch (row["Field"].ToString())
                    {
                        // For some weird reason the roller diameter always changed by 
                        // about a percent... Don't know why? something to do with pressing 
                        // in the flange...

                        case "RollerDiameter":
                            // The band is plus or minus 1 percent. For example, a stored 200.0
                            // accepts config values from 198.0 to 202.0.
                            if (ratio < 0.99 || ratio > 1.01)
                                return false;
                            break;

                        // flange effect:
                        // inch 40=140uF=0.517325866603324, inch 70=70uF=0.516938452215303
                        // roller dia changed by 0.5 percent
                        // ISO 8 = 45uF, 10 = 65uF, 12=95, 14=115, 16=135 -about 0.06 per unit about
                        // 7, 9, 11, 13, 15 also inc 45u approx...

                        case "LoadCellA_CalCount":
                        case "LoadCellB_CalCount":
                        case "LoadCellA_CalKg":
                        case "LoadCellB_CalKg":
                            // The load cell calibration fields allow plus or minus 10 percent.
                            if (ratio < 0.9 || ratio > 1.1)
                                return false;
                            break;

                        // allow some more fudge for the parasitics
                        case "Parasitic0":
                        case "Parasitic1":
                        case "Parasitic2":
                        case "Parasitic3":
                        case "Parasitic4":
                        case "Parasitic5":
                            // The band is plus or minus 0.01 percent. For example, a stored 50.0
                            // accepts config values from 49.995 to 50.005.
                            if (ratio < 0.9999 || ratio > 1.0001)
                                return false;
                            break;

                        case "DriveInertia":
                        case "IdleInertia":
                            // The band is plus or minus 0.1 percent.
                            if (ratio < 0.999 || ratio > 1.001)
                                return false;
                            break;

                        default:
                            // Any field not listed above must match exactly.
                            if (valBedConfig != valBedData)
                                return false;
                            break;
                    }   // switch
                }
            }
            return true;

        }   // validate BedType

        public double GetConfigRollerDiameter(int bedNumber)
        {
            string sql = "SELECT Value FROM sys_bed_config WHERE BedNumber='{0}' AND Field='RollerDiameter'";
            sql = string.Format(sql, bedNumber);

            using (DataTable dt = this.db.ExecuteQuery(sql))
            {
                // NaN marks a bed number that has no stored roller diameter. Check it with
                // double.IsNaN, because NaN never compares equal.
                if (dt.Rows.Count < 1)
                    return double.NaN;

                return Convert.ToDouble(dt.Rows[0][0]);
            }
        }

        /// <summary>
        /// Save Bed Data to the internal database
        /// </summary>
        /// <param name="numBeds">Bed Number</param>
        /// <param name="allBedItems">Bed configuration items to save</param>
        public void SaveBedData(int numBeds, BedItem[][] allBedItems)
        {
            // Bed numbers in the config table are 1-based, so array slot i holds bed i + 1.
            // allBedItems must have at least numBeds entries.
            for (int i = 0; i < numBeds; ++i)
                this.SaveBedConfig(i + 1, allBedItems[i]);

            // This runs after all beds are saved because it reads sys_bed_config to fill the xref
            // targets.
            this.CopyBedConfigToXref();

        }   // saveBedData

    }   // class DynoDb

}   // namespace

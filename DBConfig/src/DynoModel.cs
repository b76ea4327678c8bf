/*
 * Reads one dyno's type, bed type, code, bed count and description from a database row, and
 * ToString returns the description.
 */
using System.Data;

namespace DBConfig
{
    public class DynoModel
    {
        public readonly string DynoType;
        public readonly string BedType;

        public readonly string DynoCode;
        public readonly int BedCount;
        public readonly string Description;

        public bool IsEngine { get { return DynoType == "e"; } }

        public DynoModel(DataRow dbRow)
        {
            DynoType = dbRow["DynoType"].ToString();
            BedType = dbRow["BedType"].ToString();

            DynoCode = dbRow["DynoCode"].ToString();
            // int.Parse throws when BedCount is empty or not an integer, so such a row fails
            // construction.
            BedCount = int.Parse(dbRow["BedCount"].ToString());
            Description = dbRow["Description"].ToString();
        }

        public override string ToString()
        {
            return Description;
        }
    }
}

/*
 * Holds one bed's type, dyno code, bed code and description, built either from explicit arguments
 * or from a database row. ToString returns the description, so that text appears wherever the
 * object is shown as a string.
 */
using System.Data;

namespace DBConfig
{
    public class BedModel
    {
        public readonly string BedType;
        public readonly string DynoCode;

        public readonly string BedCode;
        public readonly string Description;

        public object Tag;

        public BedModel(string bedType, string dynoCode, string bedCode, string description, object tag)
        {
            BedType = bedType;
            DynoCode = dynoCode;

            BedCode = bedCode;
            Description = description;
            Tag = tag;
        }

        /// <summary>
        /// This constructor never sets Tag, so it stays null; only the explicit constructor assigns
        /// it.
        /// </summary>
        public BedModel(DataRow dbRow)
        {
            BedType = dbRow["BedType"].ToString();
            DynoCode = dbRow["DynoCode"].ToString();

            BedCode = dbRow["BedCode"].ToString();
            Description = dbRow["Description"].ToString();
        }

        public override string ToString()
        {
            return Description;
        }
    }
}

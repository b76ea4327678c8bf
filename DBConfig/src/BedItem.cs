/*
 * Holds one bed setting read from a database row: bed code, field name, description and a numeric
 * value. Only the value can change after construction, and Copy returns a separate instance with
 * the same four fields.
 */
using System.Data;

namespace DBConfig
{
    public class BedItem
    {
        private readonly string field;
        private readonly string description;
        private readonly string bedCode;

        private double value;

        public string Field { get { return field; } }
        public double Value { get { return value; } set { this.value = value; } }

        public string Description { get { return description; } }
        public string BedCode { get { return bedCode; } }

        public BedItem(DataRow dbRow)
        {
            bedCode = dbRow["BedCode"].ToString();
            field = dbRow["Field"].ToString();
            // TryParse leaves value at 0 when the column text is not a number, so an empty or
            // malformed cell yields 0 instead of throwing.
            double.TryParse(dbRow["Value"].ToString(), out value);
            description = dbRow["Description"].ToString();
        }

        private BedItem(BedItem item)
        {
            field = item.field;
            description = item.description;
            bedCode = item.bedCode;

            value = item.value;
        }

        public override string ToString()
        {
            return description;
        }

        public BedItem Copy()
        {
            return new BedItem(this);
        }
    }
}

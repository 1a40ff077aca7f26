/*
 * Builds an in-memory table for a hex view, where each row holds sixteen cells of byte text named
 * Byte0 to ByteF plus a Dump text column. The data set creates and registers its one table in the
 * constructor. Callers get typed rows from NewDataTableBytesRow, fill them through the write-only
 * properties, and then add them to the table's Rows themselves.
 */
namespace Origa2
{
    using System;
    using System.Data;

    /// <summary>
    /// Typed data set of the hex editor: one table of 16 byte columns Byte0..ByteF and the text column Dump.
    /// </summary>
    public class DataSetHex : DataSet
    {
        public DataTableBytesDataTable DataTableBytes { get; private set; }

        public DataSetHex()
        {
            DataTableBytes = new DataTableBytesDataTable();
            // Registering the table makes it reachable through the data set's Tables collection as
            // well as through the DataTableBytes property.
            Tables.Add(DataTableBytes);
        }

        public class DataTableBytesDataTable : DataTable, System.Collections.IEnumerable
        {
            public DataTableBytesDataTable() : base("DataTableBytes")
            {
                for (int i = 0; i < 16; i++)
                {
                    // X1 writes the index as one uppercase hex digit, so i = 10 gives ByteA and i
                    // = 15 gives ByteF, which match the row property names.
                    Columns.Add(string.Format("Byte{0:X1}", i), typeof(string));
                }
                Columns.Add("Dump", typeof(string));
            }

            public DataTableBytesRow NewDataTableBytesRow()
            {
                // The cast holds because NewRow builds its row through the NewRowFromBuilder
                // override below, which always returns a DataTableBytesRow.
                return (DataTableBytesRow)NewRow();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new DataTableBytesRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(DataTableBytesRow);
            }

            public System.Collections.IEnumerator GetEnumerator()
            {
                return Rows.GetEnumerator();
            }
        }

        public class DataTableBytesRow : DataRow
        {
            internal DataTableBytesRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// These properties have setters only and each writes its column by name, so reading a
            /// cell has to go through the DataRow indexer.
            /// </summary>
            public string Byte0 { set { this["Byte0"] = value; } }
            public string Byte1 { set { this["Byte1"] = value; } }
            public string Byte2 { set { this["Byte2"] = value; } }
            public string Byte3 { set { this["Byte3"] = value; } }
            public string Byte4 { set { this["Byte4"] = value; } }
            public string Byte5 { set { this["Byte5"] = value; } }
            public string Byte6 { set { this["Byte6"] = value; } }
            public string Byte7 { set { this["Byte7"] = value; } }
            public string Byte8 { set { this["Byte8"] = value; } }
            public string Byte9 { set { this["Byte9"] = value; } }
            public string ByteA { set { this["ByteA"] = value; } }
            public string ByteB { set { this["ByteB"] = value; } }
            public string ByteC { set { this["ByteC"] = value; } }
            public string ByteD { set { this["ByteD"] = value; } }
            public string ByteE { set { this["ByteE"] = value; } }
            public string ByteF { set { this["ByteF"] = value; } }
            public string Dump { set { this["Dump"] = value; } }
        }

        public class DataTableBytesRowChangeEvent : EventArgs
        {
        }
    }
}

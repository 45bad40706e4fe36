// Stand-in for the framework's book dataset (the real one is not available): loads a table's rows into a DataTable and inserts the added rows back.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NASA.PROCNASA.GLOBAL;
using Npgsql;

namespace NASA.CONSOFT.CoreFoundation.eBook.BusinessLayer
{
    public class CLS_BookDataset
    {
        private readonly string BookName;

        public CLS_BookDataset(string bookName, string filter)
        {
            BookName = bookName;
            HeaderTable = new DataTable(bookName);
            // The filter comes from the caller as SQL text and is used as given.
            CLS_StubDatabase.Run("SELECT * FROM " + bookName + " WHERE " + filter, new object[0], command => new NpgsqlDataAdapter(command).Fill(HeaderTable));
        }

        public DataTable HeaderTable;

        public void Update()
        {
            foreach (DataRow row in HeaderTable.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Added))
            {
                List<DataColumn> columns = HeaderTable.Columns.Cast<DataColumn>().Where(c => row[c] != DBNull.Value).ToList();
                string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", BookName,
                    string.Join(", ", columns.Select(c => c.ColumnName)),
                    string.Join(", ", columns.Select((c, i) => "$" + (i + 1))));
                CLS_StubDatabase.ExecuteNonQuery(sql, columns.Select(c => row[c]).ToArray());
            }
            HeaderTable.AcceptChanges();
        }
    }
}

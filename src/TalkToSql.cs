using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace TSL_Tools.SqlTools {
    /// <summary>
    /// The program's SQL helper. Each call opens its own connection; SQL errors reach the caller
    /// as SqlException, except in a bulk copy, whose error comes back as its message.
    /// </summary>
    public class TalkToSql {

        private String sqlConn;
        private int cmdTimeout = 30;

        public TalkToSql ( String sqlConnection ) {
            sqlConn = sqlConnection;
        }

        // Both timeouts are in seconds.
        public TalkToSql ( String sqlConnection, int connTimeout, int cmdTimeout ) {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder ( sqlConnection );
            builder.ConnectTimeout = connTimeout;
            sqlConn = builder.ConnectionString;
            this.cmdTimeout = cmdTimeout;
        }

        public void ExecuteReaderTable ( String sql, out DataTable table, params SqlParameter [] parameters ) {
            table = new DataTable ();
            using ( SqlConnection conn = new SqlConnection ( sqlConn ) )
            using ( SqlDataReader reader = NewCommand ( sql, conn, parameters ).ExecuteReader () ) {
                table.Load ( reader );
            }
        }

        // One string per row, the row's columns joined by the separator.
        public void ExecuteReaderStringList ( String sql, out List<String> list, String separator ) {
            DataTable table;
            ExecuteReaderTable ( sql, out table );
            list = new List<String> ();
            foreach ( DataRow row in table.Rows )
                list.Add ( String.Join ( separator, row.ItemArray ) );
        }

        // The table's rows go into tableName by column position. message is "" when the copy
        // succeeded, else the error's text.
        public void ExecuteSqlBulkCopy ( String tableName, DataTable table, out String message ) {
            message = "";
            try {
                using ( SqlConnection conn = new SqlConnection ( sqlConn ) ) {
                    conn.Open ();
                    using ( SqlBulkCopy bulkCopy = new SqlBulkCopy ( conn ) ) {
                        bulkCopy.DestinationTableName = tableName;
                        bulkCopy.BulkCopyTimeout = cmdTimeout;
                        bulkCopy.WriteToServer ( table );
                    }
                }
            } catch ( Exception ex ) {
                message = ex.Message;
            }
        }

        public void ExecuteAndReturnRowCount ( String sql, out int rowCount ) {
            using ( SqlConnection conn = new SqlConnection ( sqlConn ) ) {
                rowCount = NewCommand ( sql, conn ).ExecuteNonQuery ();
            }
        }

        // The first value of the first row, or defaultValue when there is none.
        public void ExecuteScalarInt32 ( String sql, out int value, int defaultValue ) {
            using ( SqlConnection conn = new SqlConnection ( sqlConn ) ) {
                Object result = NewCommand ( sql, conn ).ExecuteScalar ();
                value = ( result == null || result == DBNull.Value ) ? defaultValue : Convert.ToInt32 ( result );
            }
        }

        private SqlCommand NewCommand ( String sql, SqlConnection conn, params SqlParameter [] parameters ) {
            conn.Open ();
            SqlCommand cmd = new SqlCommand ( sql, conn ) { CommandTimeout = cmdTimeout };
            cmd.Parameters.AddRange ( parameters );
            return cmd;
        }
    }
}

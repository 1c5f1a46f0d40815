using System.Data;
using System.Data.Odbc;

namespace HXLib
{
    /// <summary>
    /// One ODBC connection on ConnStr. The timers and the worker threads share one instance,
    /// so each call holds its lock.
    /// </summary>
    public class HXODBC
    {
        public static string ConnStr;

        private OdbcConnection Conn;

        public void ConnOpen()
        {
            lock (this)
            {
                this.Conn = new OdbcConnection(ConnStr);
                this.Conn.Open();
            }
        }

        public void ConnClose()
        {
            lock (this)
            {
                if (this.Conn != null)
                {
                    this.Conn.Close();
                }
            }
        }

        public DataTable getTable(string sSql)
        {
            lock (this)
            {
                DataTable table = new DataTable();
                new OdbcDataAdapter(sSql, this.Conn).Fill(table);
                return table;
            }
        }

        public int ExeSQL(string sSql)
        {
            lock (this)
            {
                return new OdbcCommand(sSql, this.Conn).ExecuteNonQuery();
            }
        }
    }
}

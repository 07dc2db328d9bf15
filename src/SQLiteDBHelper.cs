using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace prireLio
{
    public class SQLiteDBHelper
    {
        private string cstrDBPath;

        public SQLiteDBHelper(string strDBPath)
        {
            // Backslash paths, as callers write them, also work on Mono under Unix.
            cstrDBPath = strDBPath.Replace('\\', Path.DirectorySeparatorChar);
        }

        private SqliteConnection OpenConnection()
        {
            // This check comes before Open, because opening creates an empty file. A new file then
            // gets the schema from GXFS.sql in the same folder.
            bool blNew = File.Exists(cstrDBPath) == false;
            SqliteConnection conn = new SqliteConnection("Data Source=" + cstrDBPath);
            conn.Open();
            if (blNew)
            {
                using (SqliteCommand cmd = new SqliteCommand(File.ReadAllText(Path.Combine(Path.GetDirectoryName(cstrDBPath), "GXFS.sql")), conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            return conn;
        }

        public DataTable SelDt(string strSQL)
        {
            using (SqliteConnection conn = OpenConnection())
            using (SqliteDataAdapter da = new SqliteDataAdapter(strSQL, conn))
            {
                DataTable dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }

        public int ExecuteNonQuery(string strSQL)
        {
            using (SqliteConnection conn = OpenConnection())
            using (SqliteCommand cmd = new SqliteCommand(strSQL, conn))
            {
                return cmd.ExecuteNonQuery();
            }
        }
    }
}

/*
 * Wraps one Firebird connection, using UTF8 and pooling, that is opened in the constructor and
 * shared by every command this object runs. Callers create it in a using block, so Dispose closes
 * the connection at the end of each job cycle. A failure to open the connection surfaces as an
 * exception from the constructor.
 */
using System;
using System.Data;
using FirebirdSql.Data.FirebirdClient;

namespace EfacturaDownloadJob
{
    public class Db : IDisposable
    {
        private readonly FbConnection _conn;

        public Db(Settings settings)
        {
            var cs = new FbConnectionStringBuilder
            {
                DataSource = settings.DbHost,
                Port = settings.DbPort,
                Database = settings.DbPath,
                UserID = settings.DbUser,
                Password = settings.DbPassword,
                Charset = "UTF8",
                Pooling = true
            };

            _conn = new FbConnection(cs.ToString());
            _conn.Open();
        }

        public string ExecScalarString(string sql)
        {
            using (var cmd = new FbCommand(sql, _conn))
            {
                object res = cmd.ExecuteScalar();
                // Both null and DBNull come back as an empty string, so callers test for a missing
                // row with string.IsNullOrEmpty.
                return res == null || res is DBNull ? "" : Convert.ToString(res);
            }
        }

        public string ExecScalarString(string sql, params FbParameter[] parameters)
        {
            using (var cmd = new FbCommand(sql, _conn))
            {
                if (parameters != null)
                    cmd.Parameters.AddRange(parameters);
                object res = cmd.ExecuteScalar();
                return res == null || res is DBNull ? "" : Convert.ToString(res);
            }
        }

        public int ExecNonQuery(string sql)
        {
            using (var cmd = new FbCommand(sql, _conn))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public int ExecNonQuery(string sql, params FbParameter[] parameters)
        {
            using (var cmd = new FbCommand(sql, _conn))
            {
                if (parameters != null)
                    cmd.Parameters.AddRange(parameters);
                return cmd.ExecuteNonQuery();
            }
        }

        public DataTable GetTable(string sql)
        {
            using (var cmd = new FbCommand(sql, _conn))
            using (var da = new FbDataAdapter(cmd))
            {
                DataTable dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Close and Dispose errors are swallowed, so disposal never throws out of the using block
        /// in the job loop.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_conn != null)
                {
                    _conn.Close();
                    _conn.Dispose();
                }
            }
            catch
            {
            }
        }
    }
}

/*
 * Runs SQL against SQLite. Each call opens a new connection from the ConnectionString app setting
 * and disposes the connection and its command or adapter when the call ends.
 * ExcuteCommandWithNonData turns any exception into false. QueryData and GetTable let exceptions
 * reach the caller.
 */
using System;
using System.Data;
using Mono.Data.Sqlite;
using PeldaLin.IEDP.BaseClasses;
using PeldaLin.IEDP.AppConfigService;

namespace PeldaLin.IEDP.DataProveder.Service
{
    /// <summary>
    /// 数据访问服务：SQLite 代替原来的数据库服务器，连接串为配置项 ConnectionString
    /// </summary>
    public class DataProviderService
    {
        private DataProviderService()
        {
        }

        private SqliteConnection Open()
        {
            SqliteConnection conn = new SqliteConnection(
                Singleton<ApplicationCfg>.Instance.GetValue("ConnectionString"));
            conn.Open();
            return conn;
        }

        /// <summary>
        /// 执行不返回数据的命令，出错时返回 false
        /// </summary>
        public bool ExcuteCommandWithNonData(string sql)
        {
            try
            {
                using (SqliteConnection conn = this.Open())
                using (SqliteCommand cmd = new SqliteCommand(sql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public DataTable GetTable(string sql)
        {
            // Only the first result table is returned; a statement that yields no result set
            // leaves Tables empty, and then indexing it throws.
            return this.QueryData(sql).Tables[0];
        }

        public DataSet QueryData(string sql)
        {
            DataSet ds = new DataSet();
            using (SqliteConnection conn = this.Open())
            using (SqliteDataAdapter adapter = new SqliteDataAdapter(sql, conn))
            {
                adapter.Fill(ds);
            }
            return ds;
        }
    }
}

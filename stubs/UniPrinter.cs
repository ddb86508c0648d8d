// Stand-in for the workstation's print-queue client (PelteTor.Service.UniPrinter): writes print
// tasks and their fields into the print database (MariaDB through MySqlConnector).
using System;
using MySqlConnector;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Service
{
    public class UniPrinter
    {
        private static UniPrinter mSelf;
        private string _connStr = "";

        public static UniPrinter GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new UniPrinter();
            }
            return mSelf;
        }
        /// <summary>
        /// ip is joined into the connection string as it stands, so "host';port='3307" names a port.
        /// </summary>
        public string Init(string ip, string user, string password)
        {
            try
            {
                var builder = new MySqlConnectionStringBuilder("server='" + ip + "'");
                builder.UserID = user;
                builder.Password = password;
                builder.Database = "printdb";
                builder.ConnectionTimeout = 5;
                using (var conn = new MySqlConnection(builder.ConnectionString))
                {
                    conn.Open();
                }
                _connStr = builder.ConnectionString;
                return "Print database connected successfully";
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return ex.Message;
            }
        }
        public bool InsertPrintItem(PrintItem item)
        {
            try
            {
                using (var conn = new MySqlConnection(_connStr))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        var cmd = new MySqlCommand("INSERT INTO printtask (status, printerID, office, printFile, quantity, owner_id, printuser, comments) VALUES (@status, @printerID, @office, @printFile, @quantity, @owner_id, @printuser, @comments)", conn, tran);
                        cmd.Parameters.AddWithValue("@status", item.status);
                        cmd.Parameters.AddWithValue("@printerID", item.printerID);
                        cmd.Parameters.AddWithValue("@office", item.office);
                        cmd.Parameters.AddWithValue("@printFile", item.printFile);
                        cmd.Parameters.AddWithValue("@quantity", item.quantity);
                        cmd.Parameters.AddWithValue("@owner_id", item.owner_id);
                        cmd.Parameters.AddWithValue("@printuser", item.printuser);
                        cmd.Parameters.AddWithValue("@comments", item.comments);
                        cmd.ExecuteNonQuery();
                        item.id = (int)cmd.LastInsertedId;
                        foreach (var info in item.Infos)
                        {
                            info.TaskId = item.id;
                            var cmd2 = new MySqlCommand("INSERT INTO printinfo (TaskId, ParamName, ParamValue, cell) VALUES (@TaskId, @ParamName, @ParamValue, @cell)", conn, tran);
                            cmd2.Parameters.AddWithValue("@TaskId", info.TaskId);
                            cmd2.Parameters.AddWithValue("@ParamName", info.ParamName);
                            cmd2.Parameters.AddWithValue("@ParamValue", info.ParamValue);
                            cmd2.Parameters.AddWithValue("@cell", info.cell);
                            cmd2.ExecuteNonQuery();
                        }
                        tran.Commit();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
    }
}

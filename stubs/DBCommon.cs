// Stand-in for the workstation's test-database client (PelteTor.Common.DBCommon): test specs and
// test results in the test database (MariaDB through MySqlConnector, schema in stubs/schema.sql).
using System;
using System.Collections.Generic;
using MySqlConnector;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Common
{
    public class DBCommon
    {
        private static DBCommon mSelf;
        private string _connStr = "";

        public static DBCommon GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new DBCommon();
            }
            return mSelf;
        }
        public bool Init(string ip, string user, string password)
        {
            try
            {
                var builder = new MySqlConnectionStringBuilder();
                builder.Server = ip;
                builder.UserID = user;
                builder.Password = password;
                builder.Database = "testdb";
                builder.ConnectionTimeout = 5;
                using (var conn = new MySqlConnection(builder.ConnectionString))
                {
                    conn.Open();
                }
                _connStr = builder.ConnectionString;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("测试数据库连接失败:" + ex.Message);
            }
            return false;
        }
        private List<T> Query<T>(string sql, Func<MySqlDataReader, T> read, params (string, object)[] args)
        {
            List<T> ret = new List<T>();
            try
            {
                using (var conn = new MySqlConnection(_connStr))
                {
                    conn.Open();
                    var cmd = new MySqlCommand(sql, conn);
                    foreach (var a in args)
                    {
                        cmd.Parameters.AddWithValue(a.Item1, a.Item2);
                    }
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ret.Add(read(reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
            return ret;
        }
        private static DBTestSpec ReadSpec(MySqlDataReader r)
        {
            return new DBTestSpec()
            {
                id = r.GetInt32("id"),
                TestCode = r.GetString("TestCode"),
                Type = r.GetString("Type"),
                Lower = r.GetDouble("Lower"),
                Upper = r.GetDouble("Upper"),
                Description = r.GetString("Description"),
                Description_CN = r.GetString("Description_CN"),
            };
        }
        private static DBTestData ReadData(MySqlDataReader r)
        {
            return new DBTestData()
            {
                ModuleSN = r.GetString("ModuleSN"),
                TestCodeID = r.GetInt32("TestCodeID"),
                TestID = r.GetInt32("TestID"),
                Result = r.GetString("Result"),
                PassFail = r.GetString("PassFail"),
                ValidFlag = r.GetString("ValidFlag"),
                Comments = r.GetString("Comments"),
                ImportedDate = r.GetDateTime("ImportedDate"),
            };
        }
        //------------------------------------------------
        // 测试规格: 找不到时返回 id 为0的空规格
        //------------------------------------------------
        public DBTestSpec GetTestSpecItem(string code)
        {
            var list = Query("SELECT * FROM testspec WHERE TestCode = @code", ReadSpec, ("@code", code));
            return list.Count > 0 ? list[0] : new DBTestSpec();
        }
        public DBTestSpec GetTestSpecItem(int id)
        {
            var list = Query("SELECT * FROM testspec WHERE id = @id", ReadSpec, ("@id", id));
            return list.Count > 0 ? list[0] : new DBTestSpec();
        }
        public int GetNextTestID(string sn, int testCodeId)
        {
            var list = Query("SELECT COALESCE(MAX(TestID), 0) FROM testdata WHERE ModuleSN = @sn AND TestCodeID = @code", r => Convert.ToInt32(r.GetValue(0)), ("@sn", sn), ("@code", testCodeId));
            return list.Count > 0 ? list[0] + 1 : 1;
        }
        public bool InsertTestData(DBTestData data)
        {
            try
            {
                using (var conn = new MySqlConnection(_connStr))
                {
                    conn.Open();
                    var cmd = new MySqlCommand("INSERT INTO testdata (ModuleSN, TestCodeID, TestID, Result, PassFail, ValidFlag, Comments) VALUES (@sn, @code, @tid, @result, @pf, @valid, @comments)", conn);
                    cmd.Parameters.AddWithValue("@sn", data.ModuleSN);
                    cmd.Parameters.AddWithValue("@code", data.TestCodeID);
                    cmd.Parameters.AddWithValue("@tid", data.TestID);
                    cmd.Parameters.AddWithValue("@result", data.Result);
                    cmd.Parameters.AddWithValue("@pf", data.PassFail);
                    cmd.Parameters.AddWithValue("@valid", data.ValidFlag);
                    cmd.Parameters.AddWithValue("@comments", data.Comments);
                    return cmd.ExecuteNonQuery() == 1;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
            return false;
        }
        //------------------------------------------------
        // 测试结果: -1 表示任意, 按时间先后
        //------------------------------------------------
        public List<DBTestData> GetTestData(string sn, int testCodeId, int testId)
        {
            return Query("SELECT * FROM testdata WHERE ModuleSN = @sn AND (@code = -1 OR TestCodeID = @code) AND (@tid = -1 OR TestID = @tid) ORDER BY ImportedDate, id", ReadData, ("@sn", sn), ("@code", testCodeId), ("@tid", testId));
        }
        public DBTestData GetLastTestData(string sn, string testCode)
        {
            var list = Query("SELECT d.* FROM testdata d JOIN testspec s ON s.id = d.TestCodeID WHERE d.ModuleSN = @sn AND s.TestCode = @code ORDER BY d.ImportedDate DESC, d.id DESC LIMIT 1", ReadData, ("@sn", sn), ("@code", testCode));
            return list.Count > 0 ? list[0] : null;
        }
    }
}

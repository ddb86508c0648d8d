/*
 * Tests the tester's and manager's entry points, such as Init, Start, Stop, Cooldown, Print, data
 * storage and the enable switch, against the live test and print MySQL databases and the fixture's
 * running host. Sql opens a new connection on each call, and WaitTest polls a condition and by
 * default then waits for SysCtrl to end. WithWrittenRoot points mConfig.RootPath at a new root for
 * tests that write their own configs; WithSeparateItems swaps the first module's test list for
 * one-step sequences in separate-run mode. Both restore what they changed in finally. The
 * databases keep rows from earlier runs, so counts are compared with values read before the
 * action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MySqlConnector;
using Newtonsoft.Json;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PluginDeviceTester.Tests
{
    /// <summary>
    /// The plug-in's jobs as the example host joins them, against the live databases.
    /// </summary>
    [Collection("plugin")]
    public class StartTests
    {
        private readonly PluginFixture _f;

        public StartTests(PluginFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// "testdb" selects the test database; any other name selects the print database. The named
        /// parameters are bound before the query runs. Returns the first column of the first row,
        /// or null when the query gives no rows.
        /// </summary>
        public static object Sql(string db, string sql, params (string, object)[] args)
        {
            using (var conn = new MySqlConnection(db == "testdb" ? "server=127.0.0.1;user=mytest;password=mytest-pw;database=testdb" : "server=127.0.0.1;user=Print;password=print-pw;database=printdb"))
            {
                conn.Open();
                var cmd = new MySqlCommand(sql, conn);
                foreach (var a in args)
                {
                    cmd.Parameters.AddWithValue(a.Item1, a.Item2);
                }
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Polls every 200 ms for up to 60 s. With waitRun false the run is left in whatever state
        /// it has, so a test can read things before Wait stops an Error.
        /// </summary>
        private void WaitTest(Func<bool> done, bool waitRun = true)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "test did not end");
                Thread.Sleep(200);
            }
            if (waitRun)
            {
                _f.Wait();
            }
        }

        /// <summary>
        /// Runs body with the root pointed at a new folder; gives body the plug-in's folder in it.
        /// </summary>
        private static void WithWrittenRoot(Action<string> body)
        {
            string root = PluginFixture.NewRoot();
            string dir = root + "/Plugins/PluginDeviceTester/";
            Directory.CreateDirectory(dir);
            string old = mConfig.RootPath;
            try
            {
                // RootPath is set globally and is restored in finally, so the fixture's later
                // tests read their own root again.
                mConfig.RootPath = root;
                body(dir);
            }
            finally
            {
                mConfig.RootPath = old;
            }
        }

        [Fact]
        public void Init_OnWrittenRoot_RegistersEveryStep()
        {
            WithWrittenRoot(dir =>
            {
                // Minimal configs: one module with one item whose RunNum is given as an attribute.
                // Init is expected to register 38 step items, each with two parameters.
                File.WriteAllText(dir + "DevTesterSysCfg.xml", "<DevTesterSysCfg><ModuleId>208</ModuleId><Name>测试架</Name></DevTesterSysCfg>");
                File.WriteAllText(dir + "DevTesterUsrCfg.xml", "<DevTesterUsrCfg><IsEnable>true</IsEnable><Modules><DevTestModule Name=\"M\"><TestList><DevTestItem SeqName=\"S\" RunNum=\"2\" /></TestList></DevTestModule></Modules></DevTesterUsrCfg>");
                DevTester tester = new DevTester();
                Assert.True(tester.Init("", ""));
                Assert.Equal(38, tester.GetMtdItems().Count);
                Assert.All(tester.GetMtdItems(), a => Assert.Equal(2, a.Params.Count));
                Assert.Contains(tester.GetMtdItems(), a => a.Name == "[公式计算]");
                Assert.Equal(2, tester.UsrCfg.Modules[0].TestList[0].RunNum);
            });
        }

        [Fact]
        public void UnknownModuleType_IsSkipped_LaterModulesStillLoad()
        {
            WithWrittenRoot(dir =>
            {
                mConfig.CopyDirectory(AppContext.BaseDirectory + "Plugins/PluginDeviceTester/SysCfg", dir);
                // A module entry with an unknown type is placed before each valid one; loading is
                // expected to skip it and still load the valid entry after it.
                string bad = "<ModuleItem><Type>PelteTor.Modules.NoSuchModule</Type><Available>true</Available></ModuleItem>";
                string item = "<ModuleItem><Type>PelteTor.Modules.{0}</Type><SysCfgFile>SysCfg/{1}SysCfg.xml</SysCfgFile><UsrCfgFile>SysCfg/{1}UsrCfg.xml</UsrCfgFile><Available>true</Available></ModuleItem>";
                File.WriteAllText(dir + "DevTesterSysCfg.xml", "<DevTesterSysCfg><ModuleId>208</ModuleId><Name>测试架</Name><Modules>" + bad + string.Format(item, "P60040", "P60040") + "</Modules></DevTesterSysCfg>");
                File.WriteAllText(dir + "DevTesterUsrCfg.xml", "<DevTesterUsrCfg><IsEnable>true</IsEnable></DevTesterUsrCfg>");
                File.WriteAllText(dir + "PluginDeviceTesterUsrCfg.xml", "<DevTestManagerUsrCfg><Modules>" + bad + string.Format(item, "ProChromInterface", "ProChrom") + "</Modules></DevTestManagerUsrCfg>");
                SysCtrl sysCtrl = new SysCtrl();
                DevTester tester = new DevTester() { SysCtrl = sysCtrl };
                Assert.True(tester.Init("", ""));
                // The tester is added to the module list before SetModules is called with that
                // list.
                sysCtrl.Modules.Add(tester);
                tester.SetModules(sysCtrl.Modules);
                Assert.Contains(sysCtrl.Modules, a => a is P60040);
                DevTestManager manager = new DevTestManager() { SysCtrl = sysCtrl };
                manager.Init();
                Assert.NotNull(manager.IProChrom);
                Assert.NotNull(tester.ThermCtrl);
            });
        }

        [Fact]
        public void ManagerInsertTestData_JudgesInclusiveLimits()
        {
            DevTestManager manager = DevTestManager.GetInstance();
            // Limits are inclusive: 99 and 101 pass while 101.01 fails. TSDEV1000 passes any text.
            // The true flag gives F even for 100, which is in range. An unknown or empty code
            // gives null and no row.
            Assert.Equal("P", manager.InsertTestData("T-INS", "TSEPC0001", "99").PassFail);
            Assert.Equal("P", manager.InsertTestData("T-INS", "TSEPC0001", "101").PassFail);
            Assert.Equal("F", manager.InsertTestData("T-INS", "TSEPC0001", "101.01").PassFail);
            Assert.Equal("P", manager.InsertTestData("T-INS", "TSDEV1000", "any text").PassFail);
            Assert.Equal("F", manager.InsertTestData("T-INS", "TSEPC0001", "100", true).PassFail);
            Assert.Null(manager.InsertTestData("T-INS", "NOSUCHCODE", "1"));
            Assert.Null(manager.InsertTestData("T-INS", "", "1"));
            DBTestData last = manager.InsertTestData("T-INS", "TSEPC0001", "100");
            Assert.True(last.TestID > 1);
            Assert.Equal("测试工装编号:1;", last.Comments);
        }

        [Fact]
        public void Start_RunsBothModulesAsOneSequence()
        {
            P60040 board = _f.SysCtrl.Modules.OfType<P60040>().First();
            board.SentCmds.Clear();
            long before = Convert.ToInt64(Sql("testdb", "SELECT COUNT(*) FROM testdata WHERE TestCodeID = 1"));
            // Start returns at once; the test then waits until the board has sent this command and
            // the run has ended, and expects new rows with code 1.
            RespMsg msg = _f.Tester.Start();
            Assert.True(msg.Result);
            WaitTest(() => board.SentCmds.Contains("C0..00SetGPIO 5 1"));
            Assert.Equal(RUNState.Idle, _f.SysCtrl.Status.RunState);
            Assert.Equal("Tester", _f.SysCtrl.Status.SeqName);
            Assert.Equal("100.2", _f.Var("进样口压力"));
            Assert.Equal("50.1", _f.Var("检测器压力"));
            Assert.True(Convert.ToInt64(Sql("testdb", "SELECT COUNT(*) FROM testdata WHERE TestCodeID = 1")) > before);
            Assert.Contains("C0..00SetGPIO 5 1", board.SentCmds);
        }

        [Fact]
        public void Start_Separately_RecordsEachSequence()
        {
            // Each state is set to UnTested first, so the wait below can tell when the last
            // sequence has a result; the results are then read from the saved record file.
            _f.Tester.UsrCfg.RunSeqSeparately = true;
            try
            {
                _f.Tester.SetSeqState("进样口EPC读数", DevTestState.UnTested);
                _f.Tester.SetSeqState("EPC占空比", DevTestState.UnTested);
                Assert.True(_f.Tester.Start().Result);
                WaitTest(() => _f.Tester.GetSeqState("EPC占空比") != DevTestState.UnTested);
                DevTestRecord rec = mConfig.XmlRead(_f.Root + "/Plugins/PluginDeviceTester/DevTestRecord.xml", typeof(DevTestRecord)) as DevTestRecord;
                Assert.Equal(DevTestState.Passed, rec.SeqTestResults.Params.First(a => a.Name == "进样口EPC读数").Value);
                Assert.Equal(DevTestState.Passed, rec.SeqTestResults.Params.First(a => a.Name == "EPC占空比").Value);
            }
            finally
            {
                _f.Tester.UsrCfg.RunSeqSeparately = false;
            }
        }

        /// <summary>
        /// Runs body with the first module holding one item per named sequence of one step, in
        /// RunSeqSeparately mode.
        /// </summary>
        private void WithSeparateItems(Action<DevTestModule> body, params (string name, MtdValue step)[] seqs)
        {
            // The original list is kept so that it can be restored in finally, whatever the body
            // does.
            DevTestModule module = _f.Tester.Status.Modules[0];
            List<DevTestItem> items = module.TestList;
            module.TestList = new List<DevTestItem>();
            foreach (var seq in seqs)
            {
                // Each item gets a method and a sequence of the same name, holding the single step
                // given.
                _f.WriteMethod(seq.name, seq.step);
                _f.WriteSeq(seq.name, seq.name);
                module.TestList.Add(new DevTestItem() { SeqName = seq.name });
            }
            _f.Tester.UsrCfg.RunSeqSeparately = true;
            try
            {
                body(module);
            }
            finally
            {
                module.TestList = items;
                _f.Tester.UsrCfg.RunSeqSeparately = false;
            }
        }

        [Fact]
        public void Stop_DuringSeparateRun_StopsSystemAndSkipsNextItem()
        {
            WithSeparateItems(module =>
            {
                _f.Tester.SetSeqState("长步骤", DevTestState.UnTested);
                Assert.True(_f.Tester.Start().Result);
                // Stop is called only once the first item is running, so it interrupts a live run
                // rather than an idle system.
                WaitTest(() => module.TestList[0].RunStatus == DevTestRunID.Running, false);
                _f.Tester.Stop();
                WaitTest(() => _f.Tester.GetSeqState("长步骤") != DevTestState.UnTested, false);
                // What would start the next item comes right after the state is set.
                Thread.Sleep(3000);
                Assert.Equal(RUNState.Stop, _f.SysCtrl.Status.RunState);
                Assert.Equal(DevTestRunID.Idle, module.TestList[1].RunStatus);
                // The item after the stopped one must stay Idle, and its variable must never be
                // set.
                Assert.Null(_f.Var("停止后"));
            }, ("长步骤", PluginFixture.Step(0, "[测试参数稳定性]", "进样口压力", "4;1;5")), ("停止后", PluginFixture.Step(0, "[公式计算]", "停止后", "1")));
        }

        [Fact]
        public void StopWhileIdle_NextSeparateRunRunsBothItems()
        {
            WithSeparateItems(module =>
            {
                // A Stop while nothing runs must not block the next start: both items are expected
                // to run and set 1.00000 and 2.00000.
                _f.Tester.Stop();
                _f.Tester.SetSeqState("空闲停止二", DevTestState.UnTested);
                Assert.True(_f.Tester.Start().Result);
                WaitTest(() => _f.Tester.GetSeqState("空闲停止二") != DevTestState.UnTested);
                Assert.Equal("1.00000", _f.Var("空闲停止一"));
                Assert.Equal("2.00000", _f.Var("空闲停止二"));
            }, ("空闲停止一", PluginFixture.Step(0, "[公式计算]", "空闲停止一", "1")), ("空闲停止二", PluginFixture.Step(0, "[公式计算]", "空闲停止二", "2")));
        }

        [Fact]
        public void FailedStep_WritesResultRowThenItsRunStepRow()
        {
            WithSeparateItems(module =>
            {
                // Counts rows newer than the id read before the run, for this module and code 1,
                // whose Comments match a pattern.
                string rows = "SELECT COUNT(*) FROM testdata WHERE id > @id AND ModuleSN = 'P5100-0001' AND TestCodeID = 1 AND Comments LIKE @c";
                // COALESCE gives 0 on an empty table, so id > @id then matches every row.
                object last = Sql("testdb", "SELECT COALESCE(MAX(id), 0) FROM testdata");
                _f.Tester.SetSeqState("上传失败", DevTestState.UnTested);
                Assert.True(_f.Tester.Start().Result);
                // Uploading a missing file is expected to fail the step and give the sequence a
                // Fail state.
                WaitTest(() => _f.Tester.GetSeqState("上传失败") != DevTestState.UnTested, false);
                // Read before the Error is stopped, as the stop is a change of its own.
                object result = Sql("testdb", rows, ("@id", last), ("@c", "%[结果]Error;  [序列]上传失败;%"));
                object runStep = Sql("testdb", rows, ("@id", last), ("@c", "% [运行信息][文件上传]:%"));
                _f.Wait();
                Assert.Equal(DevTestState.Fail, _f.Tester.GetSeqState("上传失败"));
                Assert.Equal(1L, Convert.ToInt64(result));
                Assert.Equal(1L, Convert.ToInt64(runStep));
            }, ("上传失败", PluginFixture.Step(0, "[文件上传]", "Data/nofile.txt", "/up")));
        }

        [Fact]
        public void Print_PutsOneTaskWithFields()
        {
            DevTestModule m = _f.Tester.Status.Modules[0];
            // Inserts a reading, reads it back into the module's params, then prints. The print
            // task is found by printuser = SN and an id above the earlier maximum, and has one
            // info row per parameter name, plus SN.
            _f.Tester.InsertTestData(m.SN, "TSEPC0001", "100.5", "");
            Assert.True(_f.Tester.GetTestDataInParams(m.SN, m.ParamList).Result);
            Assert.Equal("100.5", m.TestDatas[0].Value);
            long before = Convert.ToInt64(Sql("printdb", "SELECT COALESCE(MAX(id), 0) FROM printtask"));
            Assert.True(_f.Tester.Print(m, m.TestDatas).Result);
            object id = Sql("printdb", "SELECT id FROM printtask WHERE id > @id AND printuser = @sn", ("@id", before), ("@sn", m.SN));
            Assert.NotNull(id);
            Assert.Equal("100.5", Sql("printdb", "SELECT ParamValue FROM printinfo WHERE TaskId = @id AND ParamName = '进样口压力'", ("@id", id)));
            Assert.Equal(m.SN, Sql("printdb", "SELECT ParamValue FROM printinfo WHERE TaskId = @id AND ParamName = 'SN'", ("@id", id)));
            // Printing with an empty data list is expected to fail.
            Assert.False(_f.Tester.Print(m, new List<DevTestData>()).Result);
        }

        [Fact]
        public void Cooldown_RunsEachModulesSequence_UnknownNameNotFound()
        {
            // Cooldown runs the 冷却 sequence, with EPC冷却 as its last method; an unknown sequence
            // name gives a "not found" message.
            Assert.True(_f.Tester.Cooldown().Result);
            Assert.Equal(RUNState.Idle, _f.Wait());
            Assert.Equal("冷却", _f.SysCtrl.Status.SeqName);
            Assert.Equal("EPC冷却", _f.SysCtrl.Status.MtdName);
            Assert.Contains("sequence is not found", _f.Tester.RunSeqWithName("无此序列").Info);
        }

        [Fact]
        public void ClearDataAndClearTest_ResetThenDropVariables()
        {
            _f.Run("清除", PluginFixture.Step(0, "[公式计算]", "待清除", "2"));
            // ClearData keeps the variables but resets their values to "-1"; ClearTest then
            // removes them all.
            _f.Tester.ClearData();
            Assert.Equal("-1", _f.Var("待清除"));
            Assert.True(_f.Tester.ClearTest().Result);
            Assert.Empty(_f.Tester.GetVariables());
        }

        [Fact]
        public void GetTestDataFromDB_ReadsLatestRecordData()
        {
            string sn = "T-RES-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Two rows for a fresh serial number: one with code 2 and plain comments, and one with
            // code 3 whose comments hold a DevTestData as JSON. Exactly one item is expected,
            // taken from that JSON.
            DBCommon.GetInstance().InsertTestData(new DBTestData() { ModuleSN = sn, TestCodeID = 2, TestID = 4, Result = "r", PassFail = "P", ValidFlag = "T", Comments = "" });
            var data = new DevTestData("流量", "12.5");
            DBCommon.GetInstance().InsertTestData(new DBTestData() { ModuleSN = sn, TestCodeID = 3, TestID = 4, Result = "r", PassFail = "P", ValidFlag = "T", Comments = JsonConvert.SerializeObject(data) });
            var datas = new List<DevTestData>();
            Assert.True(_f.Tester.GetTestDataFromDB(sn, ref datas).Result);
            Assert.Equal("12.5", Assert.Single(datas).Value);
        }

        [Fact]
        public void SetEnable_SavesAndGatesSteps()
        {
            // Disabling is expected to be saved to the user config file at once and to make
            // SetMtdValue refuse steps; it is turned back on in finally.
            DevTestManager.GetInstance().SetEnable(false);
            try
            {
                Assert.Contains("<IsEnable>false</IsEnable>", File.ReadAllText(_f.Root + "/Plugins/PluginDeviceTester/DevTesterUsrCfg.xml"));
                Assert.False(_f.Tester.SetMtdValue(PluginFixture.Step(0, "[公式计算]", "x", "1")));
            }
            finally
            {
                DevTestManager.GetInstance().SetEnable(true);
            }
            Assert.True(_f.Tester.SetMtdValue(PluginFixture.Step(0, "[公式计算]", "x", "1")));
        }

        [Fact]
        public void Manager_RunsTestListAndResets()
        {
            DevTestManager manager = DevTestManager.GetInstance();
            // Start returns while the list is still running; after it ends, every item must be
            // Finish and Passed, and Reset must set every item back to Idle.
            manager.Start();
            Assert.True(manager.IsRunning());
            WaitTest(() => !manager.IsRunning(), false);
            Assert.All(manager.Status.TestList, a => Assert.Equal(DevTestRunID.Finish, a.RunStatus));
            Assert.All(manager.Status.TestList, a => Assert.Equal(DevTestState.Passed, a.RunResult));
            manager.Reset();
            Assert.All(manager.Status.TestList, a => Assert.Equal(DevTestRunID.Idle, a.RunStatus));
        }

        [Fact]
        public void ManagerStopWhileIdle_NextRunRunsEveryItem()
        {
            DevTestManager manager = DevTestManager.GetInstance();
            // A Stop while nothing runs must not stick: the next Start still runs every item to
            // Finish.
            manager.Stop();
            manager.Start();
            WaitTest(() => !manager.IsRunning(), false);
            Assert.All(manager.Status.TestList, a => Assert.Equal(DevTestRunID.Finish, a.RunStatus));
        }
    }
}

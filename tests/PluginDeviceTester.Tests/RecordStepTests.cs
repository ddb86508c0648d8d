/*
 * Tests the steps for device state, operator input, readings, computed values, records and the
 * test database, each run by SysCtrl through the fixture. Results are read from variables (Var,
 * Variable), from record slots and their Context (Record), from module state, or from row counts
 * in the test database (Count). Some tests change the inlet pressure reading during a step by
 * rewriting the module's user config from a background task, and restore the sample value 100.2 in
 * finally so later tests read it again. Records are kept in the tester's Records list and are
 * reused across tests by name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PluginDeviceTester.Tests
{
    /// <summary>
    /// Steps of the groups "device and operator", "readings and values" and "records and
    /// database", each run by SysCtrl from a written sequence, and the rules they rest on.
    /// </summary>
    [Collection("plugin")]
    public class RecordStepTests
    {
        private readonly PluginFixture _f;

        public RecordStepTests(PluginFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// A shorthand for Step with exactly two parameters, the form every step in this class
        /// uses.
        /// </summary>
        private static MtdValue S(double time, string name, object p1, object p2)
        {
            return PluginFixture.Step(time, name, p1, p2);
        }

        /// <summary>
        /// Finds a record by name or creates it with slots parameters named 槽0… that are all set to
        /// "-1". slots only matters on creation, so a record that already exists keeps its count.
        /// Context is always cleared, so assertions on it see only the current run.
        /// </summary>
        private MtdValue Record(string name, int slots)
        {
            MtdValue rec = _f.Tester.Records.Lists.FirstOrDefault(a => a.Name == name);
            if (rec == null)
            {
                rec = new MtdValue() { Name = name };
                for (int i = 0; i < slots; i++)
                {
                    rec.Params.Add(new MtdValue.ParamValue("槽" + i, "-1"));
                }
                _f.Tester.Records.Lists.Add(rec);
            }
            rec.Context = "";
            return rec;
        }

        private DevTestData Variable(string name)
        {
            // Unlike Var, this throws if the variable does not exist, and it gives the whole entry
            // with its result and limits.
            return _f.Tester.GetVariables().First(a => a.Name == name);
        }

        [Fact]
        public void DeviceAndOperator_RunInOneSequence()
        {
            // The target method of [修改方法] is written first, with steps at times 0 and 1.5.
            _f.WriteMethod("待修改", S(0, "[公式计算]", "甲", "1"), S(1.5, "[公式计算]", "乙", "2"));
            SEPC inlet = _f.SysCtrl.Modules.OfType<SEPC>().First(m => m.GetName() == "进样口EPC");
            P60040 board = _f.SysCtrl.Modules.OfType<P60040>().First(m => m.GetName() == "测试工具控制板");
            // The inlet's sent commands and the board's GPIO states are cleared, so the assertions
            // below see only this run.
            inlet.SentCmds.Clear();
            lock (board.GPIO)
            {
                board.GPIO.Clear();
            }
            // [输入信息] sets the two names in its first parameter from the values in its second,
            // pairing them in order. [发送指令] is expected to replace each bracketed name with its
            // value, giving "SET B7 100.2". [修改方法] is expected to change only the step at 1.5, to
            // 1.3, using the value 1.26 held in 新参数.
            RUNState state = _f.Run("设备操作",
                S(0, "[测试仪器状态]", "", ""),
                S(1, "[弹框提醒]", "请接好气路", ""),
                S(2, "[输入信息]", "操作员,批号", "张三,B7"),
                S(3, "[等待就绪]", "进样口压力", "3"),
                S(4, "[发送指令]", "进样口EPC", "SET [批号] [进样口压力]"),
                S(5, "[公式计算]", "新参数", "1.26"),
                S(6, "[修改方法]", "待修改", "[公式计算],1.5,1,新参数"),
                S(7, "[DO跑马灯]", "", ""));
            Assert.Equal(RUNState.Idle, state);
            Assert.Equal("张三", _f.Var("操作员"));
            Assert.Contains("SET B7 100.2", inlet.SentCmds);
            MtdValues mtds = MtdInterface.GetInstance().LoadFromName("待修改");
            Assert.Equal(1.3, mtds.List.First(a => a.Time == 1.5).Params[1].Value);
            Assert.Equal("1", mtds.List.First(a => a.Time == 0).Params[1].Value);
            // After the running-light step, every one of these pins is expected to be off.
            foreach (int pin in new[] { 8, 9, 10, 11, 12, 13, 14, 30, 31, 32, 33 })
            {
                Assert.False(board.GPIO[pin]);
            }
        }

        [Fact]
        public void TestDevice_LaterModuleNotReady_FailsStep()
        {
            // A module that was never initialised, with its own name and ModuleId, so the status
            // step is expected to fail on it and report its Init state. It is removed in finally
            // so that later tests do not see it.
            SEPC off = new SEPC() { SysCfg = new ClientSysCfg() { Name = "断开EPC", ModuleId = 9 } };
            _f.SysCtrl.Modules.Add(off);
            try
            {
                Assert.Equal(RUNState.Error, _f.Run("设备断开", S(0, "[测试仪器状态]", "", "")));
                Assert.Contains("断开EPC状态为:Init", _f.SysCtrl.Status.RunStep);
            }
            finally
            {
                _f.SysCtrl.Modules.Remove(off);
            }
        }

        /// <summary>
        /// Rewrites the inlet module's user file with another pressure reading.
        /// </summary>
        private void SetInlet(string value)
        {
            string file = _f.Root + "/SysCfg/SEPC1UsrCfg.xml";
            // Group 1 keeps the opening tag text; only the value up to the next '<' is replaced.
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "(进样口压力</Name><Value>)[^<]*", "${1}" + value));
        }

        /// <summary>
        /// Sets the inlet pressure ms after the step at time of the method starts running.
        /// </summary>
        private Task SetInletDuring(string method, double time, int ms, string value)
        {
            // The task polls every 20 ms until the status shows this method, this step time and
            // Run; then it waits ms more before changing the reading. If the 60-second limit
            // passes, the assertion fails inside the task and surfaces when the caller waits on
            // it.
            return Task.Run(() =>
            {
                DateTime end = DateTime.Now.AddSeconds(60);
                while (!(_f.SysCtrl.Status.MtdName == method && _f.SysCtrl.Status.NowTime == time && _f.SysCtrl.Status.RunState == RUNState.Run))
                {
                    Assert.True(DateTime.Now < end, "step did not start");
                    Thread.Sleep(20);
                }
                Thread.Sleep(ms);
                SetInlet(value);
            });
        }

        [Fact]
        public void ReadingsAndValues_RunInOneSequence()
        {
            RUNState state;
            // The task starts before Run, so it is already polling when step 5 begins; it changes
            // the reading 2.5 s into that step.
            Task move = SetInletDuring("读数数值", 5, 2500, "100.7");
            try
            {
                // Traces: 压力和 = 100.2 + 50.1 = 150.3, stored as "150.30000" and expected to pass
                // its comparison. 进样口读数 takes 100.2 and, through code TSEPC0001, gets limits 99 to
                // 101. In step 5 the inlet moves from 100.2 to 100.7, a spread of 0.5, while the
                // detector stays at 0.
                state = _f.Run("读数数值",
                    S(0, "[获取数据]", "占空比", "平均占空比"),
                    S(1, "[公式计算]", "压力和", "[进样口压力]+[检测器压力]"),
                    S(2, "[对比数值]", "压力和", "检测器压力;151"),
                    S(3, "[获取数据]", "进样口压力", "进样口读数"),
                    S(4, "[对比数值]", "进样口读数", "<TSEPC0001>"),
                    S(5, "[测试数据]", "进样口压力,检测器压力", "3,进样口波动,检测器波动"));
                // Waiting inside try rethrows any failure of the background task before the
                // reading is restored.
                move.Wait();
            }
            finally
            {
                SetInlet("100.2");
            }
            Assert.Equal(RUNState.Idle, state);
            // Parsed with the invariant culture, so the check does not depend on the machine's
            // decimal separator.
            Assert.Equal(38.75, double.Parse(_f.Var("平均占空比"), CultureInfo.InvariantCulture));
            // Reads at 1 to 4 seconds of the step; the reading moves at 2.5.
            Assert.Equal("0.500", _f.Var("进样口波动"));
            Assert.Equal("0.000", _f.Var("检测器波动"));
            Assert.Equal("150.30000", _f.Var("压力和"));
            Assert.Equal(DevTestState.Passed, Variable("压力和").Result);
            DevTestData inlet = Variable("进样口读数");
            Assert.Equal("100.2", inlet.Value);
            Assert.Equal(DevTestState.Passed, inlet.Result);
            Assert.Equal(99, inlet.MinValue);
            Assert.Equal(101, inlet.MaxValue);
        }

        [Fact]
        public void ParamStability_SteadyPasses_ReadingLeavingItsBandFails()
        {
            // The first run reads a steady value and must end Idle. The second changes the inlet
            // reading 1.5 s into the step.
            Assert.Equal(RUNState.Idle, _f.Run("稳定", S(0, "[测试参数稳定性]", "进样口压力;检测器压力", "2;1;0.1,0.1")));
            Task move = SetInletDuring("不稳定", 0, 1500, "100.6");
            try
            {
                // Reads 100.2, 100.6, 100.6: 0.27% from their average.
                Assert.Equal(RUNState.Error, _f.Run("不稳定", S(0, "[测试参数稳定性]", "进样口压力;检测器压力", "3;1;0.2,0.1")));
                move.Wait();
            }
            finally
            {
                SetInlet("100.2");
            }
            // The average of 100.2, 100.6 and 100.6 is 100.467; 100.2 lies 0.267 below it, about
            // 0.27%. The failure text starts with the step name and then names the reading.
            Assert.StartsWith("[测试参数稳定性]:进样口压力波动0.27%", _f.SysCtrl.Status.RunStep);
        }

        private static long Count(string where, string result)
        {
            // Only the result value is a bound parameter; the where text comes from the test
            // itself. ExecuteScalar's boxed count is converted to long.
            return Convert.ToInt64(StartTests.Sql("testdb", "SELECT COUNT(*) FROM testdata WHERE " + where, ("@r", result)));
        }

        [Fact]
        public void RecordsAndDatabase_RunInOneSequence()
        {
            // The second record gets a name unique to this run, so its database rows start at zero
            // and exactly two are expected.
            MtdValue reading = Record("EPC读数", 2);
            string name = "库记录-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            MtdValue own = Record(name, 1);
            // recRows matches rows written under the record name, and varRows matches rows for
            // code TSEPC0001 that were judged as passes.
            string recRows = "ModuleSN = 'P5100-0001' AND TestCodeID = 2 AND Result = @r";
            string varRows = "ModuleSN = 'EPC1-0001' AND TestCodeID = 11 AND PassFail = 'P' AND Result = @r";
            // Earlier runs have left rows with the same result value, so the count is taken before
            // the run and one more row is expected after it.
            long varBefore = Count(varRows, "100.01234");
            // Steps 3 and 5 both save into slot 0 of the unique record: the later value 50.10000
            // overwrites it, Context ends with 记录乙, and each save writes its own database row.
            RUNState state = _f.Run("记录数据库",
                S(0, "[公式计算]", "记录甲", "100.01234"),
                S(1, "[公式计算]", "记录乙", "[检测器压力]"),
                S(2, "[测试记录]", "EPC读数", "记录甲,记录乙"),
                S(3, "[保存记录]", "记录甲", name + ",0"),
                S(4, "[保存变量]", "进样口EPC,记录甲", "TSEPC0001"),
                S(5, "[保存变量]", "记录乙", name + ",0"));
            Assert.Equal(RUNState.Idle, state);
            Assert.Equal("100.01234", reading.Params[0].Value);
            Assert.Equal("50.10000", reading.Params[1].Value);
            Assert.EndsWith(";记录甲;记录乙", reading.Context);
            Assert.Equal("50.10000", own.Params[0].Value);
            Assert.EndsWith(";记录乙", own.Context);
            Assert.Equal(2, Count(recRows, name));
            Assert.Contains("50.10000", (string)StartTests.Sql("testdb", "SELECT Comments FROM testdata WHERE " + recRows + " ORDER BY id DESC LIMIT 1", ("@r", name)));
            Assert.Equal(varBefore + 1, Count(varRows, "100.01234"));
            DevTestData saved = Variable("记录甲");
            Assert.Equal(DevTestState.Passed, saved.Result);
            Assert.Equal(101, saved.MaxValue);
        }

        [Fact]
        public void RecordContext_DateThenSlotNames_IndexPastParamsRejected()
        {
            // Three slots; saving into slot 2 is expected to leave Context as "<date>; ; ;布局值",
            // with a single space for each empty slot.
            MtdValue rec = Record("布局记录", 3);
            Assert.Equal(RUNState.Idle, _f.Run("记录布局",
                S(0, "[公式计算]", "布局值", "7"),
                S(1, "[保存记录]", "布局值", "布局记录,2")));
            string[] fields = rec.Context.Split(';');
            Assert.Equal(new[] { " ", " ", "布局值" }, fields.Skip(1));
            // ParseExact throws unless the first field has exactly this date format, so the call
            // acts as the assertion.
            DateTime.ParseExact(fields[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Assert.Equal("7.00000", rec.Params[2].Value);
            Assert.Equal("-1", rec.Params[0].Value);

            // Four names do not fit three slots, and index 3 lies past the last slot, index 2.
            // Both runs are expected to fail and to leave the record's layout of four Context
            // fields and three params as it was.
            Assert.Equal(RUNState.Error, _f.Run("记录越界", S(0, "[测试记录]", "布局记录", "布局值,布局值,布局值,布局值")));
            Assert.Equal(RUNState.Error, _f.Run("保存越界", S(0, "[保存记录]", "布局值", "布局记录,3")));
            Assert.Equal(4, rec.Context.Split(';').Length);
            Assert.Equal(3, rec.Params.Count);
        }

        [Fact]
        public void NeedRecord_LatchesOnPassAfterFail_UntilSavedToDatabase()
        {
            // ShowError is off only for these comparisons and is turned back on in finally.
            _f.Tester.ShowError = false;
            try
            {
                // The value 100 fails against 101;102, passes against 99;101, then fails again.
                // The test expects a Fail result and the variable to remain in the data for
                // recording.
                Assert.Equal(RUNState.Idle, _f.Run("锁存",
                    S(0, "[公式计算]", "锁存值", "100"),
                    S(1, "[对比数值]", "锁存值", "101;102"),
                    S(2, "[对比数值]", "锁存值", "99;101"),
                    S(3, "[对比数值]", "锁存值", "101;102")));
            }
            finally
            {
                _f.Tester.ShowError = true;
            }
            Assert.Equal(DevTestState.Fail, Variable("锁存值").Result);
            Assert.Contains(_f.Tester.GetDataForRecord(), a => a.Name == "锁存值");

            // Saving to the database under TSEPC0001, with limits 99 to 101, is expected to remove
            // the variable from that list and to pass 100.
            Assert.Equal(RUNState.Idle, _f.Run("锁存清除", S(0, "[保存变量]", "进样口EPC,锁存值", "TSEPC0001")));
            Assert.DoesNotContain(_f.Tester.GetDataForRecord(), a => a.Name == "锁存值");
            Assert.Equal(DevTestState.Passed, Variable("锁存值").Result);
        }

        [Fact]
        public void ParseSN_ReplacesKnownModule_UnknownLeavesTextUnchanged()
        {
            // [SN_进样口EPC] is expected to become that module's serial number while [x] stays as it
            // is. The second text names a module that does not exist and is expected to stay
            // exactly as typed, including its known tag.
            RUNState state = _f.Run("序列号替换",
                S(0, "[输入信息]", "路径甲,路径乙", "D/[SN_进样口EPC]/[x],[SN_检测器EPC]/[SN_无此模块]"),
                S(1, "[保存变量]", "进样口EPC,路径甲", "TSDEV1003"),
                S(2, "[保存变量]", "检测器EPC,路径乙", "TSDEV1003"));
            Assert.Equal(RUNState.Idle, state);
            Assert.Equal("D/EPC1-0001/[x]", _f.Var("路径甲"));
            Assert.Equal("[SN_检测器EPC]/[SN_无此模块]", _f.Var("路径乙"));
        }

        [Theory]
        [InlineData("[发送指令]", "无此模块", "SET 1")]
        [InlineData("[获取数据]", "无此读数", "读数")]
        [InlineData("[测试参数稳定性]", "无此读数", "1;1;5")]
        [InlineData("[保存记录]", "记录甲", "EPC读数")]
        public void Mistake_FailsStep_NextRunStillWorks(string step, string param, string param2)
        {
            // Each bad step must end the run in Error, with RunStep starting with the step's name.
            Assert.Equal(RUNState.Error, _f.Run("错误步骤", S(0, step, param, param2)));
            Assert.StartsWith(step, _f.SysCtrl.Status.RunStep);
            // A plain run right after the error must end Idle and set its variable; this relies on
            // Wait stopping the system after the Error.
            Assert.Equal(RUNState.Idle, _f.Run("错误之后", S(0, "[公式计算]", "错误之后", "1")));
            Assert.Equal("1.00000", _f.Var("错误之后"));
        }
    }
}

// Console host of the device-tester plug-in: prints what start-up gave, then runs one command a
// line from standard input (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace PelteTor.Example
{
    public static class Program
    {
        /// <summary>
        /// Prints a label followed by the Result flag and Info text of a command's reply.
        /// </summary>
        static void Show(string what, RespMsg msg)
        {
            Console.WriteLine("{0}: {1} {2}", what, msg.Result, msg.Info);
        }

        public static void Main(string[] args)
        {
            // TrimEnd('/') drops a trailing slash from the base directory so Host can append
            // "/SysCfg/..." without doubling it; a trailing backslash is left as it is.
            SysCtrl sysCtrl = Host.Start(AppContext.BaseDirectory.TrimEnd('/'));
            DevTester tester = DevTester.GetInstance();
            DevTestManager manager = DevTestManager.GetInstance();

            // The last figure is the number of method items the tester declares.
            Console.WriteLine("测试架: {0} {1} 状态:{2} 方法项:{3}", tester.GetName(), tester.GetVersion(), tester.GetState(), tester.GetMtdItems().Count);
            Console.WriteLine("视图: {0}", string.Join(", ", tester.GetDeviceViewCfg().ViewList.Select(a => a.name)));
            foreach (var m in tester.Status.Modules)
            {
                Console.WriteLine("测试模块: {0} SN:{1}", m.Name, m.SN);
            }
            Console.WriteLine("命令: start stop wait cooldown bakeout clear cleartest results print enable disable manager-start manager-stop manager-reset manager-insert SN CODE VALUE quit");

            string line;
            // The loop ends at end of input (ReadLine gives null) or on "quit".
            while ((line = Console.ReadLine()) != null)
            {
                // Splitting on spaces with empty entries removed turns "  start   x" into
                // ["start", "x"]. Blank lines are skipped, and only words[0] picks the command.
                // Later words are ignored by every command except manager-insert.
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                switch (words[0])
                {
                    case "start":
                        Show("start", tester.Start());
                        break;
                    case "stop":
                        Show("stop", tester.Stop());
                        break;
                    case "wait":
                        // A test starts its sequence a moment after the command returns, and with
                        // RunSeqSeparately the system is idle for a moment between items.
                        for (int settled = 0; settled < 2; )
                        {
                            Thread.Sleep(1000);
                            bool running = tester.Status.Modules.Any(m => m.TestList.Any(t => t.RunStatus == DevTestRunID.Running));
                            settled = (sysCtrl.IsIdle() || sysCtrl.Status.RunState == RUNState.Error) && !running ? settled + 1 : 0;
                        }
                        Console.WriteLine("wait: {0} {1}", sysCtrl.Status.RunState, sysCtrl.Status.RunStep);
                        break;
                    case "cooldown":
                        Show("cooldown", tester.Cooldown());
                        break;
                    case "bakeout":
                        Show("bakeout", tester.Bakeout());
                        break;
                    case "clear":
                        tester.ClearData();
                        // Reports how many variables the tester holds after ClearData.
                        Console.WriteLine("clear: {0} 个变量已复位", tester.GetVariables().Count);
                        break;
                    case "cleartest":
                        Show("cleartest", tester.ClearTest());
                        break;
                    case "results":
                        {
                            List<PelteTor.Modules.DevTestData> datas = new List<PelteTor.Modules.DevTestData>();
                            // datas is filled by reference with the database rows for the current
                            // device SN. After the reply is shown, the rows are listed, then the
                            // in-memory variables, then the sequence result parameters.
                            Show("results", tester.GetTestDataFromDB(tester.Records.DeviceSN, ref datas));
                            foreach (var d in datas)
                            {
                                Console.WriteLine("  数据库 {0}={1} {2}", d.Name, d.Value, d.Result);
                            }
                            foreach (var v in tester.GetVariables())
                            {
                                Console.WriteLine("  变量 {0}={1} {2} ({3}~{4}) {5}", v.Name, v.Value, v.Result, v.MinValue, v.MaxValue, v.TestDate);
                            }
                            foreach (var s in tester.Records.SeqTestResults.Params)
                            {
                                Console.WriteLine("  序列 {0}={1}", s.Name, s.Value);
                            }
                        }
                        break;
                    case "print":
                        foreach (var m in tester.Status.Modules)
                        {
                            // For each module the parameter lookup comes first, then m.TestDatas
                            // is listed and passed to Print, so both see whatever state that
                            // lookup left.
                            Show("params " + m.Name, tester.GetTestDataInParams(m.SN, m.ParamList));
                            foreach (var d in m.TestDatas)
                            {
                                Console.WriteLine("  {0}={1} {2} ({3}~{4})", d.Name, d.Value, d.Result, d.MinValue, d.MaxValue);
                            }
                            Show("print " + m.Name, tester.Print(m, m.TestDatas));
                        }
                        break;
                    case "enable":
                    case "disable":
                        // Both words share one case: "enable" passes true and "disable" false. The
                        // tester's IsEnable is printed to show the setting taken effect on the
                        // tester side.
                        manager.SetEnable(words[0] == "enable");
                        Console.WriteLine("{0}: IsEnable={1}", words[0], tester.UsrCfg.IsEnable);
                        break;
                    case "manager-start":
                        manager.Start();
                        Console.WriteLine("manager-start: running={0}", manager.IsRunning());
                        break;
                    case "manager-stop":
                        manager.Stop();
                        Console.WriteLine("manager-stop: {0}", sysCtrl.Status.RunState);
                        break;
                    case "manager-reset":
                        manager.Reset();
                        // The count comes from Status.TestList while names are read from
                        // UsrCfg.TestList at the same index, so UsrCfg.TestList must have at least
                        // as many entries.
                        for (int i = 0; i < manager.Status.TestList.Count; i++)
                        {
                            Console.WriteLine("  {0}: {1} {2}", manager.UsrCfg.TestList[i].TestName, manager.Status.TestList[i].RunStatus, manager.Status.TestList[i].RunResult);
                        }
                        break;
                    case "manager-insert":
                        {
                            // Arguments are SN, CODE and VALUE in that order, and missing words
                            // become empty strings. "manager-insert A1" therefore passes ("A1",
                            // "", ""). A null return is printed as "null".
                            DBTestData data = manager.InsertTestData(words.ElementAtOrDefault(1) ?? "", words.ElementAtOrDefault(2) ?? "", words.ElementAtOrDefault(3) ?? "");
                            Console.WriteLine("manager-insert: {0}", data == null ? "null" : data.ModuleSN + " TestID=" + data.TestID + " " + data.Result + " " + data.PassFail);
                        }
                        break;
                    case "quit":
                        return;
                    default:
                        Console.WriteLine("未知命令: " + words[0]);
                        break;
                }
            }
        }
    }
}

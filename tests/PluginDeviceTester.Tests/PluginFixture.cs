/*
 * Gives all test classes one running plug-in: the fixture is built once for the "plugin"
 * collection, copies the sample Plugins, SysCfg, Methods and Sequences folders into a new temp
 * root, and starts the host there. Tests build steps with Step. Run writes them as a method plus a
 * sequence of the same name, makes that sequence current, starts SysCtrl and polls Wait until the
 * run ends. The assembly attribute turns off parallel test runs, because every test shares this
 * one SysCtrl, its status and the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Example;
using PelteTor.Modules;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PluginDeviceTester.Tests
{
    /// <summary>
    /// The plug-in started once, as the example host joins it, on a copy of the sample root.
    /// </summary>
    public class PluginFixture
    {
        /// <summary>
        /// Temp root of this test run; the methods, sequences and data files that tests write all
        /// go under it.
        /// </summary>
        public string Root;
        public SysCtrl SysCtrl;
        /// <summary>
        /// Fetched through GetInstance on each access, so it always gives the tester the plug-in
        /// holds now.
        /// </summary>
        public DevTester Tester { get { return DevTester.GetInstance(); } }

        public PluginFixture()
        {
            Root = NewRoot();
            foreach (var dir in new[] { "Plugins", "SysCfg", "Methods", "Sequences" })
            {
                mConfig.CopyDirectory(AppContext.BaseDirectory + dir, Root);
            }
            // Every later run goes through the SysCtrl returned here, which is started on the
            // copied root.
            SysCtrl = Host.Start(Root);
        }

        public static string NewRoot()
        {
            // Returns a new folder under the temp path, unique through its GUID; the serial tests
            // also use it to hold their pty links.
            string root = Path.Combine(Path.GetTempPath(), "devtester-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>
        /// Names the parameters by position, so Step(0, "[x]", "a", "b") gives 参数1 = "a" and 参数2 =
        /// "b". Values stay objects, in the order given.
        /// </summary>
        public static MtdValue Step(double time, string name, params object[] values)
        {
            MtdValue step = new MtdValue() { Name = name, Time = time };
            for (int i = 0; i < values.Length; i++)
            {
                step.Params.Add(new MtdValue.ParamValue("参数" + (i + 1), values[i]));
            }
            return step;
        }

        public void WriteSeq(string name, params string[] methods)
        {
            Sequence seq = new Sequence() { Name = name };
            // One sequence item per method name, in the order given.
            seq.List.AddRange(methods.Select(m => new SeqItem() { MtdName = m }));
            Assert.True(mConfig.XmlWrite(Root + "/Sequences/" + name + ".seq", seq));
        }

        public void WriteMethod(string name, params MtdValue[] steps)
        {
            Assert.True(MtdInterface.GetInstance().Save(Root + "/Methods/" + name + ".pm", new MtdValues() { List = steps.ToList() }));
        }

        /// <summary>
        /// Writes the steps as one method of one sequence, has SysCtrl run it and waits for the end.
        /// </summary>
        public RUNState Run(string name, params MtdValue[] steps)
        {
            // Writing the method and the sequence on every call means that reusing a name replaces
            // the earlier run's files.
            WriteMethod(name, steps);
            WriteSeq(name, name);
            // The sequence just written is loaded and made current before Start, so the run picks
            // up these steps and not the previous ones.
            SeqInterface.GetInstance().CurSeq = SeqInterface.GetInstance().LoadFromName(name);
            SysCtrl.Start(1);
            return Wait();
        }

        public RUNState Wait(int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Finish counts as still running, so the loop waits until the state is something else,
            // such as Idle, Error or Stop. After 60 seconds the assertion fails the test.
            while (SysCtrl.Status.RunState == RUNState.Run || SysCtrl.Status.RunState == RUNState.Finish)
            {
                Assert.True(DateTime.Now < end, "run did not end");
                Thread.Sleep(100);
            }
            RUNState ret = SysCtrl.Status.RunState;
            if (ret == RUNState.Error)
            {
                // After an Error the system is stopped before the next run is started; the caller
                // still gets Error as the result.
                SysCtrl.Stop();
            }
            return ret;
        }

        public string Var(string name)
        {
            // Returns null when no variable has that name; tests use this to check that a step
            // never set it.
            return Tester.GetVariables().FirstOrDefault(a => a.Name == name)?.Value;
        }
    }

    /// <summary>
    /// Binds PluginFixture to every class marked [Collection("plugin")], so they all share one
    /// instance.
    /// </summary>
    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}

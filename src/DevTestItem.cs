/*
 * Plain data holders for the tester. DevTestItem is one entry in a module's test list: it holds a
 * sequence name, run flags, a run count, and its live status and result. DevTestParam names a
 * database test code with its limits, for lookups. DevTestData carries one named value with its
 * pass state, limits and date. Its static strings are the keys that the step handlers test field
 * names against. ToString on the last two types returns Name, so lists show the name.
 */
using System;
using PelteTor.Modules;

namespace PelteTor
{
    //------------------------------------------------
    // 测试仪的测试项
    //------------------------------------------------
    public class DevTestItem
    {
        public string Name = "EPC180";
        public string SeqName = "";
        /// <summary>
        /// Items not marked are set to Ignored by ThreadRunSeparately.
        /// </summary>
        public bool NeedRun = true;
        /// <summary>
        /// Copied into DevTester.ShowError just before this item's sequence starts. When false, a
        /// failed value comparison still lets the step pass.
        /// </summary>
        public bool ShowError = true;
        /// <summary>
        /// Passed as the run count to SysCtrl.Start when ThreadRunSeparately launches this item's
        /// sequence.
        /// </summary>
        public int RunNum = 1;
        public string TestValue = "";
        public DevTestState RunResult = DevTestState.UnTested;

        public string PressureValue = "";
        public string FlowValue = "";
        /// <summary>
        /// Idle, Running, Finish or Ignored. ThreadRunSeparately resets only marked items to Idle,
        /// and it runs or ignores only items that are Idle.
        /// </summary>
        public DevTestRunID RunStatus = DevTestRunID.Idle;
    }
    //------------------------------------------------
    // 测试仪的测试项的属性
    //------------------------------------------------
    [Serializable]
    public class DevTestParam
    {
        public string Name="";
        public string TestCode = "";
        public string Formula = "";
        public string Value = "";
        public double LimitMin = 0;
        public double LimitMax = 0;
        public override string ToString()
        {
            return Name;
        }
    }
    [Serializable]
    public class DevTestData
    {
        /// <summary>
        /// Handlers test whether a field name contains one of these strings, not whether it equals
        /// one. That choice picks which peak value is read or written.
        /// </summary>
        public static string PeakHeight = "峰高";
        public static string PeakArea = "峰面积";
        public static string PeakTime = "保留时间";
        public static string PeakConcentration = "浓度";
        public static string PeakR2 = "R2";

        public static string TestResultStr = "测试结果";
        public static string TestPassStr = "通过";
        public static string TestFailStr= "不通过";
        public string Name = "";
        public DevTestState Result = DevTestState.UnTested;
        public string Value = "";
        public double MinValue = 0;
        public double MaxValue = 0;
        public string TestDate = "";
        /// <summary>
        /// SetVarValue sets this when a Fail result turns into Passed. GetDataForRecord returns
        /// only variables with the flag set.
        /// </summary>
        public bool NeedRecord = false;
        public DevTestData()
        {

        }
        public DevTestData(string name,string value)
        {
            Name = name;
            Value = value;
        }
        public override string ToString()
        {
            return Name;
        }
    }
}

/*
 * Plain data classes for device testing: a measured variable with limits and result,
 * XML-attributed test items and parameters, a per-module test setup, system and user
 * configuration, runtime status and a saved test record. DevTestModule gathers a module's
 * parameters, test items and measured data, and both DevTesterUsrCfg and DevTesterStatus hold
 * lists of these modules. The only logic is the DevTestData constructor and the SN property; no
 * call order is required.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using PelteTor.DataDef;

namespace PelteTor.Modules
{
    #region device and port testing data
    public class DevTestData
    {
        public string Name { get; set; } = "";  //variable name, like "current"
        public string Value { get; set; } = ""; //variable value, like "200"
        public double MinValue { get; set; } //usually set in MTD
        public double MaxValue { get; set; } //usually set in MTD
        public string TestDate { get; set; } = "";

        public DevTestState Result { get; set; } //this variable's Result

        public bool NeedRecord { get; set; }

        public DevTestData() { }
        /// <summary>
        /// Stamps TestDate with local time to the second, marks the variable UnTested and sets both
        /// limits to NaN so they read as unset; the parameterless constructor leaves the limits at
        /// 0 and Result at its enum default instead.
        /// </summary>
        public DevTestData(string name, string value)
        {
            Name = name;
            Value = value;
            TestDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Result = DevTestState.UnTested;
            // Any comparison with NaN is false, so a value such as 200 is neither above nor below
            // an unset limit.
            MinValue = MaxValue = double.NaN;
        }
    }
    #endregion

    #region DevTester, Port, TestSeq
    public class DevTestItem
    {
        /// <summary>
        /// Each member carries XmlAttribute, so XmlSerializer writes an item as a single element
        /// with these attributes and no child elements.
        /// </summary>
        [XmlAttribute("TestName")]
        public string TestName { get; set; } = "";

        [XmlAttribute("NeedRun")]
        public bool NeedRun { get; set; } = true;

        /// <summary>
        /// An item with no SeqName in its XML keeps "TestIgn"; RunNum likewise falls back to 1,
        /// NeedRun to true.
        /// </summary>
        [XmlAttribute("SeqName")]
        public string SeqName { get; set; } = "TestIgn";

        [XmlAttribute("RunNum")]
        public int RunNum { get; set; } = 1;

        [XmlAttribute("RunStatus")]
        public DevTestRunID RunStatus { get; set; }

        [XmlAttribute("RunResult")]
        public DevTestState RunResult { get; set; }

        [XmlAttribute("Comment")]
        public string Comment { get; set; } = "";

        [XmlAttribute("ShowError")]
        public bool ShowError { get; set; } = true;

        [XmlAttribute("AllowIgnoreError")]
        public bool AllowIgnoreError { get; set; } = true;

        [XmlAttribute("TestValue")]
        public string TestValue { get; set; } = "";
    }
    public class DevTestParam
    {
        [XmlAttribute("Name")]
        public string Name { get; set; } = "";

        [XmlAttribute("TestCode")]
        public string TestCode { get; set; } = "";
    }     
    public class DevTestModule
    {
        /// <summary>
        /// XmlIgnore keeps the live module out of the XML; it is attached only at runtime.
        /// </summary>
        [XmlIgnore]
        public IModule Module { get; set; }  //runtime module pointer

        private string _sn = "";
        [XmlAttribute("SN")]
        public string SN
        {
            get
            {
                // While a module is attached, the getter returns its SN and ignores _sn, and
                // serializing writes that SN. The setter still only writes _sn, so a value set
                // then is not read back until Module is null.
                if (Module == null) return _sn;
                else return Module.SN;
            }
            set { _sn = value; }
        }

        [XmlAttribute("PN")]
        public string PN { get; set; } = "";

        /// <summary>
        /// Name, Available and PrintFile are public fields, which XmlSerializer also writes as
        /// attributes.
        /// </summary>
        [XmlAttribute("Name")]
        public string Name = "";

        [XmlAttribute("Available")]
        public bool Available = true;

        [XmlAttribute("ShowSetting")]
        public bool ShowSetting { get; set; }

        [XmlAttribute("PrintFile")]
        public string PrintFile = "";

        /// <summary>
        /// These lists carry no attribute mapping, so they serialize as child elements; starting
        /// them non-null lets callers add items without a null check.
        /// </summary>
        public List<DevTestParam> ParamList = new List<DevTestParam>();
        public List<DevTestItem> TestList = new List<DevTestItem>();
        public List<DevTestData> TestDatas { get; set; } = new List<DevTestData>();

    }
    #endregion //DevTester, Port, TestSeq

    #region Async Module Update
    public class DevTesterSysCfg
    {
        /// <summary>
        /// ModuleId starts at 0 and Name at null; every list starts empty.
        /// </summary>
        public uint ModuleId;
        public string Name;
        public List<ClientCmd> CmdList = new List<ClientCmd>();
        public List<ClientCmd> InitCmds = new List<ClientCmd>();
        public List<ClientCmd> PeriodCmds = new List<ClientCmd>();

        public List<MtdItem> MtdList = new List<MtdItem>();
        public List<ErrorCfg> ErrorList = new List<ErrorCfg>();

        public List<string> ChanNames = new List<string>();
        public List<ModuleItem> Modules = new List<ModuleItem>();
    }

    public class DevTesterUsrCfg
    {

        public string DBIP = "203.0.113.10";
        public string User1 = "";
        public string User2 = "";

        public string PrintIP = "192.168.1.160';port='3307";
        public string User3 = "";
        public string User4 = "";
        public string DefaultStatus = "0";
        public string BakeoutName = "老化";
        public string CooldownName = "关机";

        public int PrinterId = 8;
        public string PrintFile = "";
        public string Office = "ZN";
        public int PrintNum = 1;

        public string TesterName = "TDTester1";
        public int TesterID = 1;
        /// <summary>
        /// IsEnable is false unless set.
        /// </summary>
        public bool IsEnable;

        public List<DevTestModule> Modules { get; set; } = new List<DevTestModule>();

        public bool RunSeqSeparately { get; set; }
    }

    public class DevTesterStatus
    {
        public string MesgRun = "";

        public Dictionary<string,string> SNs { get; set; } = new Dictionary<string, string>();
        public List<DevTestModule> Modules { get; set; } = new List<DevTestModule>();
    }
    #endregion

    /// <summary>
    /// Time and DeviceSN start as null; Variables and Lists start empty.
    /// </summary>
    public class DevTestRecord
    {
        public string Time;
        public string DeviceSN;

        public MtdValue SeqTestResults = new MtdValue();

        public List<DevTestData> Variables = new List<DevTestData>();


        public List<MtdValue> Lists = new List<MtdValue>();
    }
}

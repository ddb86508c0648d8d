// Stand-in for the workstation's data definitions (PelteTor.DataDef): the module interface, method
// and sequence items, run states and the chromatogram, test and print records that the plug-in uses.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PelteTor.DataDef
{
    public interface IModule
    {
        string SN { get; set; }
        bool Init(string sysFile, string usrFile);
        string GetName();
        ModuleState GetState();
        List<ErrorCfg> GetErrorCfgs();
        List<MtdItem> GetMtdItems();
        bool SetMtdValue(MtdValue data);
        DataStruct GetData(string key);
    }

    public class ModuleDef
    {
        public delegate void DataChangedFunc(List<DataStruct> datas);
        public delegate void ModuleStateFunc(IModule module);
    }

    public enum ModuleState
    {
        Init = 0,
        Ready = 1,
        Error = 2,
    }

    public class ModuleItem
    {
        public string Type = "";
        public string SysCfgFile = "";
        public string UsrCfgFile = "";
        public bool Available = true;
    }

    public class ErrorCfg
    {
        public uint ModuleId;
        public int ErrorId;
        public string Name = "";
    }

    public class ErrorDefine
    {
        public enum ERROR_STATE
        {
            ERROR_INIT = 1,
            ERROR_DISCONNECTED = 2,
            ERROR_INIT_CALIB = 3,
            ERROR_FUNCTION = 4,
        }
    }

    public class ClientCmd
    {
        public string Name = "";
        public string Cmd = "";
    }

    public class RespMsg
    {
        public bool Result = false;
        public string Info = "";
    }

    public class ViewItem
    {
        public string name = "";
        public string mString = "";
    }

    public class ViewState
    {
        public List<ViewItem> ViewList = new List<ViewItem>();
    }

    public enum DataState
    {
        INIT = 0,
        READY = 1,
        NOT_READY = 2,
        ERROR = 3,
    }

    public class DataStruct
    {
        public string Name = "";
        public double Value = 0;
        public DataState State = DataState.READY;
    }

    //------------------------------------------------
    // 方法项定义与方法步骤
    //------------------------------------------------
    public class MtdItem
    {
        public string Name = "";
        public List<ParamDef> Params = new List<ParamDef>();

        public class ParamDef
        {
            public string Name = "";
            public string Type = "";
            public string Default = "";
            public ParamDef() { }
            public ParamDef(string name, string type, string def)
            {
                Name = name;
                Type = type;
                Default = def;
            }
        }
    }

    public class MtdValue
    {
        public string Name = "";
        public double Time = 0;
        public string Context = "";
        public List<ParamValue> Params = new List<ParamValue>();

        public class ParamValue
        {
            public string Name = "";
            public object Value = "";
            public ParamValue() { }
            public ParamValue(string name, object value)
            {
                Name = name;
                Value = value;
            }
        }
    }

    public class MtdValues
    {
        [XmlIgnore]
        public string Path = "";
        public List<MtdValue> List = new List<MtdValue>();
    }

    public class SeqItem
    {
        public string MtdName = "";
        public string SampleName = "";
        public string Comment = "";
        public string SavePath = "";
    }

    public class Sequence
    {
        public string Name = "";
        public bool OpenSeq2 = false;
        public List<SeqItem> List = new List<SeqItem>();
        public List<SeqItem> List2 = new List<SeqItem>();
    }

    public enum RUNState
    {
        Idle = 0,
        Ready = 1,
        Run = 2,
        Pause = 3,
        Stop = 4,
        Error = 5,
        Finish = 6,
        ST_STOPED = Stop,
    }

    public class SysCtrlStatus
    {
        public RUNState RunState = RUNState.Idle;
        public string RunStep = "";
        public string SeqName = "";
        public string MtdName = "";
        public double NowTime = 0;
        public double TotalTime = 0;
    }

    public class SysCtrlUsrCfg
    {
    }

    //------------------------------------------------
    // 色谱数据
    //------------------------------------------------
    public class ChannelInfo
    {
        public string Name = "";
        public string Peaks = "";
        public string IntegCalibs = "";
        public string RawData = "";
    }

    public class DataInfo
    {
        public List<ChannelInfo> List = new List<ChannelInfo>();
    }

    public class IntegPeak
    {
        public string name = "";
        public double height;
        public double area;
        public double apexTime;
        public double rawCon;
        public string formula = "";
    }

    public class IntegResult
    {
        public List<IntegPeak> List = new List<IntegPeak>();
    }

    public class CalibCurve
    {
        public string Name = "";
        public double R2;
    }

    public class IntegCalibs
    {
        public List<IntegPeak> List = new List<IntegPeak>();
        public List<CalibCurve> Curve = new List<CalibCurve>();
    }

    public class DateValue
    {
        public double Time;
        public double Value;
    }

    public class DateValues
    {
        public List<DateValue> List = new List<DateValue>();
    }

    public enum GAS_TYPE
    {
        N2 = 0,
        H2 = 1,
        He = 2,
        ArCH4 = 3,
        Ar = 4,
        Air = 5,
    }

    //------------------------------------------------
    // 测试数据库与打印数据库的记录
    //------------------------------------------------
    public class DBTestSpec
    {
        public int id = 0;
        public string TestCode = "";
        public string Type = "";
        public double Lower = 0;
        public double Upper = 0;
        public string Description = "";
        public string Description_CN = "";
    }

    public class DBTestData
    {
        public string ModuleSN = "";
        public int TestCodeID = 0;
        public int TestID = 0;
        public string Result = "";
        public string PassFail = "";
        public string ValidFlag = "";
        public string Comments = "";
        public DateTime ImportedDate;
    }

    public class PrintInfo
    {
        public int TaskId = 0;
        public string ParamName = "";
        public string ParamValue = "";
        public string cell = "";
    }

    public class PrintItem
    {
        public int id = 0;
        public string status = "";
        public int printerID = 0;
        public string office = "";
        public string printFile = "";
        public int quantity = 0;
        public string owner_id = "";
        public string printuser = "";
        public string comments = "";
        public List<PrintInfo> Infos = new List<PrintInfo>();
    }
}

/*
 * Runtime state of the tester: the modules matched from the user configuration with their live
 * module, serial, test list and fetched data; the last run message; and a map from module name to
 * serial that fills [SN_name] placeholders in paths.
 */
using System.Collections.Generic;
using PelteTor.DataDef;

namespace PelteTor
{
    //------------------------------------------------
    // 测试仪的状态数据定义
    //------------------------------------------------
    public class DevTesterStatus
    {
        public List<DevTestModule> Modules = new List<DevTestModule>();
        public string MesgRun = "";
        public Dictionary<string,string> SNs = new Dictionary<string, string>();
    }
    public class DevTestModule
    {
        public string Name;
        public string SN;
        public string PrintFile;
        public IModule Module = null;
        public List<DevTestItem> TestList = new List<DevTestItem>();
        public List<DevTestData> TestDatas = new List<DevTestData>();
    }
    
}

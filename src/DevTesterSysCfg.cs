/*
 * System configuration read from XML: the tester's name and error module id, its error
 * definitions, the submodules to create, and the method items it offers.
 */
using System.Collections.Generic;

using PelteTor.DataDef;

namespace PelteTor
{
    //------------------------------------------------
    // 分布测试的sysCfg数据定义
    //------------------------------------------------
    public class DevTesterSysCfg
    {
        public string Name = "自动测试架";
        public uint ModuleId = 0xD0;

        public List<ErrorCfg> ErrorList;
        public List<ModuleItem> Modules;
        public List<MtdItem> MtdList;
    }
}

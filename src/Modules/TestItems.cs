using System.Collections.Generic;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    //------------------------------------------------
    // 测试仪的单项检查
    //------------------------------------------------
    public class TestItems
    {
        /// <summary>
        /// Name of the duty-cycle reading that every SEPC module serves.
        /// </summary>
        public const string DutyCycleName = "占空比";

        //------------------------------------------------
        // 检查所有EPC模块的占空比
        //------------------------------------------------
        public bool TestSEPCDC(ref string val, double limit)
        {
            // Every SEPC module of the running system is read as "name:value". No SEPC module, a
            // module without the reading, or a reading above limit fails the check.
            bool ret = true;
            List<string> vals = new List<string>();
            foreach (var m in DevTester.GetInstance().SysCtrl.Modules)
            {
                if (m is SEPC)
                {
                    DataStruct data = m.GetData(DutyCycleName);
                    if (data == null)
                    {
                        vals.Add(m.GetName() + ":");
                        ret = false;
                        continue;
                    }
                    vals.Add(m.GetName() + ":" + data.Value.ToString());
                    ret &= data.Value <= limit;
                }
            }
            val = string.Join(",", vals);
            return ret && vals.Count > 0;
        }
    }
}

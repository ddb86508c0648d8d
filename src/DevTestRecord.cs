/*
 * Persisted calibration record, read from and written to the records XML file. It holds named
 * record lists, named variables, per-sequence pass states kept as name/value params, and the
 * device serial.
 */
using System;
using System.Collections.Generic;

using PelteTor.DataDef;

namespace PelteTor
{
    //------------------------------------------------
    // 测试仪的测试数据定义
    //------------------------------------------------
    [Serializable]
    public class DevTestRecord
    {
        public List<MtdValue> Lists = new List<MtdValue>();
        public List<DevTestData> Variables = new List<DevTestData>();
        public MtdValue SeqTestResults = new MtdValue();
        public string ModuleDescription = "仪器标定测试";
        public string DeviceSN = "";
    }
    
}

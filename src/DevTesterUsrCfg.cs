/*
 * User settings read from and saved to XML. They hold database and printer connection fields, the
 * names of the cooldown and bakeout sequences, print job fields, run options, and the tester
 * modules whose names are matched against system modules at startup.
 */
using System;
using System.Collections.Generic;

namespace PelteTor
{
    //------------------------------------------------
    // 测试仪的用户配置数据定义
    //------------------------------------------------
    [Serializable]
    public class DevTesterUsrCfg
    {
        /// <summary>
        /// When false, DevTester.Init returns before registering any steps, and SetMtdValue rejects
        /// every step.
        /// </summary>
        public bool IsEnable=false;
        public string DBIP = "10.4.0.157";
        public string User1 = "";
        public string User2 = "";
        public string PrintIP = "10.4.15.150";
        public string User3 = "";
        public string User4 = "";
        public string CooldownName = "冷却进样口峰温.seq";
        public string BakeoutName = "加热进样口到指定温度.seq";
        public string DefaultStatus = "MiriC";
        public int PrinterId = 9;
        public string Office = "S";
        public int PrintNum = 2;
        public int RetestCount = 3;
        public bool UseFTP=false;
        /// <summary>
        /// With true, or with a single module, Start runs module 0's items one by one instead of
        /// merging all modules into one sequence.
        /// </summary>
        public bool RunSeqSeparately=false;
        public List<DevTestModule> Modules = new List<DevTestModule>();
    }
    
}

// The workstation's part, and no more: creates the system controller with two SEPC modules under
// test, loads the device-tester plug-in and joins it as the workstation does.
using System;
using System.Collections.Generic;
using System.IO;
using PelteTor.Common;
using PelteTor.Modules;

namespace PelteTor.Example
{
    //------------------------------------------------
    // 输入对话框的控制台替身: 显示并确认默认值
    //------------------------------------------------
    public class ConsoleInputForm : IDevTesterInputForm
    {
        /// <summary>
        /// Names and Values are parallel lists: ShowDialog reads Values at each index of Names, so
        /// Values needs at least as many entries as Names or indexing throws.
        /// </summary>
        public List<string> Names { get; set; } = new List<string>();
        public List<string> Values { get; set; } = new List<string>();
        public string Description { get; set; } = "";

        /// <summary>
        /// Prints each name/value pair and always returns true, so every prompt is accepted with
        /// the values already in the lists, unchanged.
        /// </summary>
        public bool ShowDialog()
        {
            for (int i = 0; i < Names.Count; i++)
            {
                Console.WriteLine("[输入信息] {0} = {1}", Names[i], Values[i]);
            }
            return true;
        }
    }

    public static class Host
    {
        /// <summary>
        /// Order matters here: the root path and working directory are set before any module reads
        /// its configuration. Each SEPC's error configs and method items are registered with the
        /// shared singletons before the module joins SysCtrl.Modules. The tester gets SysCtrl
        /// before Init, and DevTestManager gets it before its own Init.
        /// </summary>
        public static SysCtrl Start(string root)
        {
            mConfig.RootPath = root;
            // 工作站在其根目录下运行: 相对路径以根目录为准
            Directory.SetCurrentDirectory(root);
            SysCtrl sysCtrl = new SysCtrl();
            // i is 1 and then 2, giving for example root + "/SysCfg/SEPC1SysCfg.xml" and root +
            // "/SysCfg/SEPC1UsrCfg.xml" for the first module.
            for (int i = 1; i <= 2; i++)
            {
                SEPC sepc = new SEPC();
                sepc.Init(root + "/SysCfg/SEPC" + i + "SysCfg.xml", root + "/SysCfg/SEPC" + i + "UsrCfg.xml");
                ErrorHandler.GetInstance().AddErrorCfgList(sepc.GetErrorCfgs());
                MtdInterface.GetInstance().AddMtdItems(sepc.GetMtdItems());
                sysCtrl.Modules.Add(sepc);
            }

            DevTester tester = DevTester.GetInstance();
            // TestItems.TestSEPCDC reads the modules through DevTester.GetInstance().SysCtrl, so
            // this assignment must happen before any check runs.
            tester.SysCtrl = sysCtrl;
            string pluginDir = root + "/Plugins/PluginDeviceTester/";
            tester.Init(pluginDir + "DevTesterSysCfg.xml", pluginDir + "DevTesterUsrCfg.xml");
            ErrorHandler.GetInstance().AddErrorCfgList(tester.GetErrorCfgs());
            MtdInterface.GetInstance().AddMtdItems(tester.GetMtdItems());
            sysCtrl.Modules.Add(tester);
            // SetModules is handed the same list the tester was just added to, so it holds both
            // SEPC modules and the tester itself.
            tester.SetModules(sysCtrl.Modules);
            tester.InputForm = new ConsoleInputForm();

            DevTestManager.GetInstance().SysCtrl = sysCtrl;
            DevTestManager.GetInstance().Init();
            return sysCtrl;
        }
    }
}

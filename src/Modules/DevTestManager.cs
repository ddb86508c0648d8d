/*
 * Runs a configured list of device-check sequences one after another on a background thread, and
 * tracks a run status and a pass/fail result for each configured item. Init reads the user config
 * XML and creates one status entry per test item; the two lists are matched by index. If a system
 * controller is attached, Init also creates extra modules from the config, registers their error
 * and method items, and finds the tester, the ProChrom interface and the thermal controller among
 * the controller's modules. Start checks the database and then launches ThreadRun, which loads
 * each sequence by name, runs it, waits for it to end and records Passed or Fail with the tester.
 * InsertTestData writes one measured value to the database, with a pass/fail flag taken from the
 * test code's spec.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    //设备检验单元配置内容
    public class TDTestItem
    {
        /// <summary>
        /// Each field is read from the XML attribute of the same name; an attribute missing from
        /// the file leaves the default given here.
        /// </summary>
        [XmlAttribute("ModuleType")]
        public string ModuleType = "";

        [XmlAttribute("TestName")]
        public string TestName = "";

        /// <summary>
        /// When false, ThreadRun neither resets nor runs this item, so its RunStatus keeps its last
        /// value.
        /// </summary>
        [XmlAttribute("NeedRun")]
        public bool NeedRun = true;

        /// <summary>
        /// Loaded through SeqInterface.LoadFromName, and also used as the key for
        /// Tester.GetSeqState and SetSeqState.
        /// </summary>
        [XmlAttribute("SeqName")]
        public string SeqName = "TestIgn";

        /// <summary>
        /// Passed unchanged to SysCtrl.Start as the run count for this sequence.
        /// </summary>
        [XmlAttribute("RunNum")]
        public int RunNum = 1;

        [XmlAttribute("Comment")]
        public string Comment = "";

        /// <summary>
        /// Copied into Tester.ShowError just before this item's sequence starts.
        /// </summary>
        [XmlAttribute("ShowError")]
        public bool ShowError = true;

        [XmlAttribute("AllowIgnoreError")]
        public bool AllowIgnoreError = true;
    }

    /// <summary>
    /// 设备检验管理用户信息
    /// </summary>
    public class DevTestManagerUsrCfg
    {
        //设备检验项目列表
        public List<TDTestItem> TestList = new List<TDTestItem>();
        //默认状态
        public string DefaultStatus = "0";
        //打印机Id
        public int PrinterId = 8;
        //打印文件
        public string PrintFile = "";
        //打印次数
        public int PrintNum = 1;

        //工装测试名称
        public string TesterName = "TDTester1";
        //工装标识序号
        public int TesterID = 1;
        //检验模块列表
        public List<ModuleItem> Modules = new List<ModuleItem>();
    }

    /// <summary>
    /// Progress of one item within a run: ThreadRun moves it from Idle to Running to Finish, and
    /// Reset puts it back to Idle.
    /// </summary>
    public enum DevTestRunID
    {
        Idle = 0,       //未运行
        Running = 1,    //正在运行
        Finish = 2,     //运行完成
        Ignored = 3,    //忽略此项测试
        Failed = 4,     //未通过系列测试      
    }

    /// <summary>
    /// Result stored per sequence by the tester: ThreadRun stores Passed or Fail, and
    /// RefreshSeqState reads it back into RunResult.
    /// </summary>
    public enum DevTestState
    {
        UnTested = 0,   //未进行
        Passed = 1,     //测试通过
        Fail = 2,       //测试失败
        Normal = 3,     //状态
        UnChanged = 4   //未更改
    }

    /// <summary>
    /// State of one test item, kept at the same index as its TDTestItem in the config's TestList.
    /// </summary>
    public class TDTestStatus
    {
        public DevTestRunID RunStatus = DevTestRunID.Idle;
        public DevTestState RunResult = DevTestState.UnTested;
        //显示值
        public string TestValue = "";
    }

    /// <summary>
    /// Holds one entry per configured test item, added by Init.
    /// </summary>
    public class DevTestStatus
    {
        //设备检验项目列表
        public List<TDTestStatus> TestList = new List<TDTestStatus>();
    }

    //管理设备检验
    public class DevTestManager
    {
        /// <summary>
        /// Set by Start before the thread is created, and cleared at the end of ThreadRun even
        /// after an exception, so Start turns away a second run while one is still going.
        /// </summary>
        protected bool _isRunning;
        /// <summary>
        /// Checked only between sequences in ThreadRun; it stops the loop after the current
        /// sequence finishes and is reset there and when ThreadRun begins.
        /// </summary>
        private volatile bool _needStop;

        /// <summary>
        /// Plugin config file read by Init.
        /// </summary>
        private string cfgPath = "";
        private Thread _testThread;
        private DevTestManagerUsrCfg _usrCfg;
        private DevTestStatus _status = new DevTestStatus();
        //对应Tester中测试次序的索引
        //索引值分别为故障注入和测试检验
        int[] TDIndex = new int[] { -1, -1 };

        /// <summary>
        /// Single shared instance, created on the first GetInstance call.
        /// </summary>
        static private DevTestManager mSelf;


        //接口
        public DevTester Tester = null;
        public ProChromInterface IProChrom = null;
        public ISysCtrl SysCtrl = null;
        /// <summary>
        /// Found among SysCtrl.Modules in Init; its SN is polled there before it is handed to the
        /// tester.
        /// </summary>
        private P60040 _thermCtrl = null;

        /// <summary>
        /// A new config replaces the object but does not resize Status.TestList, and
        /// RefreshSeqState and ThreadRun index both lists by the same position, so the two must
        /// stay the same length.
        /// </summary>
        public DevTestManagerUsrCfg UsrCfg
        {
            get
            {
                return _usrCfg;
            }
            set
            {
                _usrCfg = value;
            }
        }

        public DevTestStatus Status { get { return _status; } }

        //***********************初始化操作*****************************
        public static DevTestManager GetInstance()
        {
            // Lazily creates the one instance; every caller shares its state and its run thread.
            if (mSelf == null)
            {
                mSelf = new DevTestManager();
            }
            return mSelf;
        }

        //首先进行第一步初始化
        public void Init()
        {
            try
            {
                // The config is always read from the fixed plugin folder under the root path.
                cfgPath = mConfig.GetRootPath() + @"/Plugins/PluginDeviceTester/PluginDeviceTesterUsrCfg.xml";
                _usrCfg = mConfig.XmlRead(cfgPath, typeof(DevTestManagerUsrCfg)) as DevTestManagerUsrCfg;
                // If the read returns null, the defaults are used: an empty test list and no
                // modules.
                if (_usrCfg == null)
                {
                    _usrCfg = new DevTestManagerUsrCfg();
                }
                // Adds one status per configured item, so status index i describes TestList[i].
                for (int i = 0; i < _usrCfg.TestList.Count; i++)
                {
                    _status.TestList.Add(new TDTestStatus());
                }

                //添加内置的dll目录
                AppDomain.CurrentDomain.AssemblyResolve += MyResolveEventHandler;    //需要先添加一个新的程序集解析时间
                // Without a controller, Init only sets up the config and status lists; no modules
                // are created and no interfaces are looked up.
                if (SysCtrl != null)  //系统已经加载，并且创建了设备检验对象
                {
                    // Finds the tester. If several DevTester modules exist, the last one wins.
                    for (int i = 0; i < SysCtrl.Modules.Count; i++)
                    {
                        if (SysCtrl.Modules[i] is DevTester)
                            Tester = SysCtrl.Modules[i] as DevTester;
                    }

                    // A disabled tester ends Init here, before any modules are created and before
                    // IProChrom and the thermal controller are found.
                    if (!Tester.UsrCfg.IsEnable)
                        return;

                    // Each Available module is created, and its error configs and method items are
                    // registered before it is appended to the controller's module list.
                    for (int i = 0; i < _usrCfg.Modules.Count; i++)
                    {
                        if (_usrCfg.Modules[i].Available)
                        {
                            // CreateModule returns null on any failure; that module is skipped.
                            var module = CreateModule(_usrCfg.Modules[i]);
                            if (module == null)
                            {
                                continue;
                            }
                            ErrorHandler.GetInstance().AddErrorCfgList(module.GetErrorCfgs());
                            MtdInterface.GetInstance().AddMtdItems(module.GetMtdItems());
                            SysCtrl.Modules.Add(module);
                        }
                    }
                    // Scans again over the list, which now includes the new modules. A later match
                    // overwrites an earlier one for each of the three interfaces.
                    for (int i = 0; i < SysCtrl.Modules.Count; i++)
                    {
                        if (SysCtrl.Modules[i] is ProChromInterface)
                        {
                            IProChrom = SysCtrl.Modules[i] as ProChromInterface;
                        }
                        else if (SysCtrl.Modules[i] is P60040)
                        {
                            _thermCtrl = SysCtrl.Modules[i] as P60040;
                        }
                        else if (SysCtrl.Modules[i] is DevTester)
                        {
                            Tester = SysCtrl.Modules[i] as DevTester;
                        }
                    }

                    // Polls up to 10 times, 200 ms apart (about 2 s in all), until the thermal
                    // controller's SN no longer contains "---". Only then are the controller and
                    // the SN handed to the tester; otherwise the tester does not get them here.
                    for (int i = 0; i < 10; i++)
                    {
                        Thread.Sleep(200);
                        if (!_thermCtrl.SN.Contains("---"))
                        {
                            //获取模块SN
                            Tester.SysCtrl = SysCtrl;
                            Tester.ThermCtrl = _thermCtrl;
                            Tester.RefreshSN(_thermCtrl.SN);
                            break;
                        }
                    }

                    //重新刷新模块列表
                    RefreshSeqState();
                }

            }
            catch (Exception ex)
            {
                // Any failure during Init is logged and swallowed, so the fields set before the
                // failure keep their values.
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        //设置是否可以
        public void SetEnable(bool isEnable)
        {
            try
            {
                // Saved through the tester's own config; Init reads this flag when it decides
                // whether to create modules.
                Tester.UsrCfg.IsEnable = isEnable;
                Tester.SaveUsrCfg();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        //创建模块
        IModule CreateModule(ModuleItem item)
        {
            try
            {
                //10月20修改
                //因为namespace 从DravobexLib 改为 PelteTor.Modules
                item.Type = item.Type.Replace("DravobexLib.", "PelteTor.Modules.");

                // The type name is looked up in the assembly that defines SysCtrl. A missing type,
                // or one that is not an IModule, leaves module null, so the Init call throws, and
                // the catch logs the error and returns null.
                var obj = typeof(SysCtrl).Assembly.CreateInstance(item.Type);
                var module = obj as IModule;
                // Both config file names are taken as relative to the PluginDeviceTester folder.
                module.Init(mConfig.GetRootPath() + "/Plugins/PluginDeviceTester/" + item.SysCfgFile, mConfig.GetRootPath() + "/Plugins/PluginDeviceTester/" + item.UsrCfgFile);
                return module;
            }
            catch (Exception ex)
            {
                Log.Error(item.Type + ":" + ex.Message);
                return null;
            }
        }


        //重载函数,当一个程序集不能找到时返回一个dll可以引用相同的程序集,可以继承从DLLBase 或者 IDLLBase.接口
        Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            //错误,当一个程序集不能找到时
            //解析程序集中的文件名
            string assemblyFileName = args.Name.Split(',')[0];
            //从定义dll目录中查找
            string file = mConfig.GetRootPath() + @"\Plugins\DevTestTest\" + assemblyFileName + ".dll";
            if (System.IO.File.Exists(file))
            {
                //把文件加载进来，并且返回该程序集
                return Assembly.LoadFile(file);
            }
            //返回一个错误最终会出现一个错误
            return null;
        }


        public bool IsRunning() { return _isRunning; }
        //复位状态
        public void Reset()
        {
            // Clears only RunStatus and TestValue; RunResult keeps the stored sequence result.
            foreach (var item in _status.TestList)
            {
                item.RunStatus = DevTestRunID.Idle;
                item.TestValue = "";
            }
        }

        /// <summary>
        /// Refuses to start without a controller, while a run is active, or when the database
        /// cannot be reached; each case shows a warning.
        /// </summary>
        public void Start()
        {
            try
            {
                if (SysCtrl == null)
                {
                    mMessageBox.ShowWarning("无法连接到控制模块,请检查系统配置");
                    return;
                }
                if (_isRunning)
                {
                    mMessageBox.ShowWarning("当前正在运行,请勿重复运行");
                    return;
                }
                //先判断能否连接到数据库
                if (!DBCommon.GetInstance().Init(Tester.UsrCfg.DBIP, Tester.UsrCfg.User1, Tester.UsrCfg.User2))
                {
                    mMessageBox.ShowWarning("数据库无法连接,无法运行测试");
                    return;
                }
                // Set before the thread starts, so a second Start that arrives meanwhile is
                // already rejected.
                _isRunning = true;
                _testThread = new Thread(ThreadRun);
                // As a background thread, the run does not keep the process alive on exit.
                _testThread.IsBackground = true;
                _testThread.Start();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        /// <summary>
        /// Halts the controller's current sequence and asks ThreadRun to leave its loop once that
        /// sequence has been handled.
        /// </summary>
        public void Stop()
        {
            SysCtrl.Stop();
            _needStop = true;
        }

        //清除相关数据
        public void ClearData()
        {
            Tester.ClearData();
        }

        //等待序列执行完成
        void WaitSeqStop()
        {
            try
            {
                // Checks once a second and returns as soon as the controller is idle or stopped.
                // Exceptions are logged and end the wait.
                while (!SysCtrl.IsIdle() && SysCtrl.Status.RunState != RUNState.ST_STOPED)
                {
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        /// <summary>
        /// 刷新序列状态
        /// </summary>
        public void RefreshSeqState()
        {
            // For each status, asks the tester for the state stored under the matching config
            // item's SeqName.
            for (int i = 0; i < _status.TestList.Count; i++)
            {
                _status.TestList[i].RunResult = Tester.GetSeqState(_usrCfg.TestList[i].SeqName);
            }
        }
        //处理测试返回结果
        void DealResult(int index)
        {
            try
            {
                // The display value is cleared first, and is set to "测试失败" only when the
                // controller ended in the stopped state.
                _status.TestList[index].TestValue = "";
                if (SysCtrl.Status.RunState == RUNState.ST_STOPED)
                {
                    _status.TestList[index].TestValue = "测试失败";
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        //插入测试数据测试数据
        public DBTestData InsertTestData(string strSN, string testCode, string value, bool forceFault = false)
        {
            // The database is initialised again on every call with the tester's connection
            // settings.
            if (!DBCommon.GetInstance().Init(Tester.UsrCfg.DBIP, Tester.UsrCfg.User1, Tester.UsrCfg.User2))
            {
                mMessageBox.ShowWarning("数据库连接错误,请检查");
                return null;
            }

            //获取testcode 对应规格
            var spec = DBCommon.GetInstance().GetTestSpecItem(testCode);
            // A spec id of 0 is treated as "test code not found", and nothing is inserted.
            if (spec.id == 0)
            {
                mMessageBox.ShowWarning("找不到TestCode" + testCode);
                return null;
            }

            var testData = new DBTestData();
            testData.ModuleSN = strSN;
            testData.TestCodeID = spec.id;
            //需要获取下一次的testid 
            testData.TestID = DBCommon.GetInstance().GetNextTestID(strSN, spec.id);
            testData.Result = value;
            testData.ValidFlag = "T";
            testData.Comments = "测试工装编号:" + _usrCfg.TesterID.ToString() + ";";

            // forceFault always gives "F". For "double" specs the value must lie within the
            // inclusive bounds: with Lower 1.0 and Upper 2.0, "2.0" gives "P" and "2.5" gives "F".
            // Any other type always gives "P".
            if (forceFault)
            {
                testData.PassFail = "F";
            }
            else if (spec.Type == "double")
            {
                var dataValue = AConvert.ToDouble(testData.Result);
                if (dataValue >= spec.Lower && dataValue <= spec.Upper)
                {
                    testData.PassFail = "P";
                }
                else
                {
                    testData.PassFail = "F";
                }
            }
            else
            {
                testData.PassFail = "P";
            }

            // Returns null when the insert fails, otherwise the inserted record with its computed
            // flag.
            if (!DBCommon.GetInstance().InsertTestData(testData))
            {
                mMessageBox.ShowWarning("测试数据插入失败");
                return null;
            }
            return testData;
        }

        //线程运行序列
        void ThreadRun()
        {
            try
            {
                // Clearing the flag here drops any Stop request made before the thread began.
                _needStop = false;
                //每次运行检验之前同步状态列表
                for (int i = 0; i < _status.TestList.Count; i++)
                {
                    // Only items marked NeedRun are reset to Idle, so they run again even after a
                    // previous Finish.
                    if (_usrCfg.TestList[i].NeedRun)
                    {
                        _status.TestList[i].RunStatus = DevTestRunID.Idle;
                    }
                }

                //执行设备检验
                for (int i = 0; i < _status.TestList.Count; i++)
                {
                    // Items run in config order; an item that is not Idle or not marked NeedRun is
                    // skipped.
                    if (_status.TestList[i].RunStatus == DevTestRunID.Idle && _usrCfg.TestList[i].NeedRun)
                    {
                        //注入成模块故障
                        var seqName = _usrCfg.TestList[i].SeqName;

                        //读取检验序列文件
                        var seq = SeqInterface.GetInstance().LoadFromName(seqName, true);
                        // A missing sequence ends the whole run, not just this item.
                        if (seq == null)
                        {
                            mMessageBox.ShowWarning(seqName + "序列不存在");
                            break;
                        }
                        // Made the current sequence before SysCtrl.Start is called for it.
                        SeqInterface.GetInstance().CurSeq = seq;
                        //将是否显示通信错误传递给设备检验模块
                        Tester.ShowError = _usrCfg.TestList[i].ShowError;

                        //开始运行序列
                        SysCtrl.Start(_usrCfg.TestList[i].RunNum);
                        // Running is set after the start call; the fixed 2 s pause that follows
                        // comes before the tester records the sequence.
                        _status.TestList[i].RunStatus = DevTestRunID.Running;

                        //等待几秒让数据读取完成
                        Thread.Sleep(2000);

                        //记录测试结果
                        Tester.RecordSeq();

                        //等待序列执行完成
                        WaitSeqStop();
                        // Finish means only that the sequence ended; the pass/fail outcome is
                        // stored with the tester below.
                        _status.TestList[i].RunStatus = DevTestRunID.Finish;
                        // A stopped controller marks the sequence Fail and also ends the run after
                        // this item. Any other end state marks it Passed.
                        if (SysCtrl.Status.RunState == RUNState.ST_STOPED)
                        {
                            //记录运行状态
                            Tester.SetSeqState(_usrCfg.TestList[i].SeqName, DevTestState.Fail);
                            _needStop = true;
                        }
                        else
                        {
                            Tester.SetSeqState(_usrCfg.TestList[i].SeqName, DevTestState.Passed);
                        }

                        //处理重新刷新序列列表
                        RefreshSeqState();

                        // This also catches a Stop call made while the sequence was running. The
                        // flag is cleared so the next run starts clean.
                        if (_needStop)
                        {
                            _needStop = false;
                            // The stopped item's result is dealt with before the run ends.
                            DealResult(i);
                            break;
                        }

                        //处理检验结果
                        DealResult(i);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            // Reached after the loop ends, after a break, and after a logged exception alike.
            _isRunning = false;
        }
    }
}

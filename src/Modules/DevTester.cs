/*
 * Drives automated device tests as an IModule plugin. Init reads the system, user and record XML
 * files, registers the step handlers as method items, and starts a background thread that connects
 * to the test database and watches the control board. SetModules creates the configured submodules
 * and binds user-configured test modules to live system modules. Start then runs their sequences
 * on a worker thread through SysCtrl. During a run, SysCtrl passes method steps to SetMtdValue,
 * which dispatches by name to do* handlers that read run data, compute statistics, and store
 * values in the shared _records object (saved to XML) and in the database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Service;

namespace PelteTor.Modules
{
    /// <summary>
    /// GetInstance lazily creates and returns one static instance, though the constructor is also
    /// public.
    /// </summary>
    public class DevTester : IModule
    {
        private static DevTester mSelf = null;
        public IDevTesterInputForm InputForm;
        /// <summary>
        /// Set in SetModules from the module list. The chromatogram steps send their commands to
        /// it.
        /// </summary>
        ProChromInterface _prochroma = null;
        /// <summary>
        /// Set in SetModules to the P60040 module with the test tool board name, and used by
        /// doTCPDO. The public ThermCtrl field, read by the state handler and the connect thread,
        /// is a separate reference that nothing in this class assigns.
        /// </summary>
        P60040 _thermCtrl = null;
        /// <summary>
        /// Filled by stepInit, which runs only when the user configuration is enabled. SetMtdValue
        /// looks handlers up here by step name.
        /// </summary>
        Dictionary<string, stepFunc> _stepFuncs;
        public ISysCtrl SysCtrl { get; set; }
        public string SN { get; set; }
        public IModule Parent { get; set; }
        /// <summary>
        /// Returns null rather than a list. The submodules created in SetModules are kept in
        /// _modules instead.
        /// </summary>
        public List<IModule> GetChildren()
        {
            return null;
        }
        public P60040 ThermCtrl;
        public DevTesterSysCfg SysCfg
        {
            get { return _sysCfg; }
            set { _sysCfg = value; }
        }
        public DevTesterUsrCfg UsrCfg
        {
            get { return _usrCfg; }
            set { _usrCfg = value; }
        }
        public DevTestRecord Records
        {
            get { return _records; }
            set { _records = value; }
        }
        public DevTesterStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }
        private DevTesterSysCfg _sysCfg = new DevTesterSysCfg();
        private DevTesterUsrCfg _usrCfg = new DevTesterUsrCfg();
        private DevTestRecord _records = new DevTestRecord();
        private DevTesterStatus _status = new DevTesterStatus();
        private List<IModule> _modules = new List<IModule>();
        /// <summary>
        /// Init replaces this text with the executing assembly's version.
        /// </summary>
        private string _version = "DevTester V1.0.20170321";
        private string _usrCfgFile = "";
        private string _sysCfgFile = "";
        private string _recordsFile = "";
        private TestItems _testItems = new TestItems();
        /// <summary>
        /// Shared by all steps. ThreadRunSeparately sets it from each item before the run, and
        /// doCompValue reads it to decide whether a failed comparison fails the step.
        /// </summary>
        public bool ShowError = true;
        private Semaphore _semRecv = new Semaphore(0, 1);
        /// <summary>
        /// Set only by ThreadConnect from the database connect result. GetState reports Ready only
        /// while it is true.
        /// </summary>
        bool bIsConnect = false;

        #region 事件定义

        public event ModuleDef.DataChangedFunc DataChanged = null;
        public event ModuleDef.ModuleStateFunc StateChanged = null;
        public event ModuleDef.ModuleStateFunc MesgChanged = null;

        #endregion

        /// <summary>
        /// Creates the shared instance on the first call and returns the same one afterwards.
        /// </summary>
        public static DevTester GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new DevTester();
            }
            return mSelf;
        }
        
        public DevTester()
        {

        }
        ~DevTester()
        {
        }
        //---------------------------------
        // 模块初始化
        //---------------------------------
        public bool Init(string sysFile, string usrFile)
        {
            try
            {
                // Hooked first so that assemblies requested while the XML files below are
                // deserialized can be found in the plugin folder by MyResolveEventHandler.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);
                _sysCfgFile = mConfig.GetRootPath() + "/Plugins/PluginDeviceTester/DevTesterSysCfg.xml";
                _usrCfgFile = mConfig.GetRootPath() + "/Plugins/PluginDeviceTester/DevTesterUsrCfg.xml";
                _recordsFile = mConfig.GetRootPath() + "/Plugins/PluginDeviceTester/DevTestRecord.xml";
                _version = "DevTester V" + mConfig.GetVersion(Assembly.GetExecutingAssembly());

                // A missing or unreadable user or record file falls back to default objects. A
                // missing system file makes Init return false.
                _sysCfg = mConfig.XmlRead(_sysCfgFile, typeof(DevTesterSysCfg)) as DevTesterSysCfg;
                _usrCfg = mConfig.XmlRead(_usrCfgFile, typeof(DevTesterUsrCfg)) as DevTesterUsrCfg;
                _records = mConfig.XmlRead(_recordsFile, typeof(DevTestRecord)) as DevTestRecord;
                if (_usrCfg == null)
                {
                    _usrCfg = new DevTesterUsrCfg();
                }
                if (_records == null)
                {
                    _records = new DevTestRecord();
                }

                if (_sysCfg == null)
                {
                    return false;
                }
                // When disabled, the files are loaded but no steps are registered and no connect
                // thread starts, and Init still reports success.
                if (!_usrCfg.IsEnable)
                {
                    return true;
                }
                // Each handler becomes a method item with exactly two string parameters. This
                // matches SetMtdValue, which dispatches only steps carrying two params.
                stepInit();
                foreach (KeyValuePair<string, stepFunc> func in _stepFuncs)
                {
                    MtdItem item = new MtdItem();
                    item.Name = func.Key;
                    item.Params.Add(new MtdItem.ParamDef("参数1", "mString", ""));
                    item.Params.Add(new MtdItem.ParamDef("参数2", "mString", ""));
                    _sysCfg.MtdList.Add(item);
                }
                // Listeners are notified with a null data list once the method items are added.
                if (DataChanged != null)
                {
                    DataChanged.Invoke(null);
                }

                // A background thread at lowest priority, so it does not keep the process alive.
                // Its loop never exits on its own.
                _connectThread = new Thread(ThreadConnect);
                _connectThread.IsBackground = true;
                _connectThread.Priority = ThreadPriority.Lowest;
                _connectThread.Start();
                Thread.Sleep(1000);
                return true;
            }
            catch (Exception ex)
            {

                // Any exception is logged, and Init then returns false.
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return false;
        }
        //---------------------------------
        // 前台功能界面
        //---------------------------------
        public ViewState GetDeviceViewCfg()
        {
            // Read from the plugin's SysCfg folder on each call. GetDeviceView instead returns the
            // fixed in-memory view list.
            return mConfig.XmlRead<ViewState>(mConfig.GetRootPath() + "/Plugins/PluginDeviceTester/SysCfg/ViewSysStructTester.xml", true);
        }
        public ViewState GetDeviceView()
        {
            return _deviceView;
        }
        //---------------------------------
        // 创建模块
        //---------------------------------
        private IModule CreateModule(ModuleItem item)
        {
            try
            {
                // The configured type name has its prefix rewritten to PelteTor.Modules. The
                // instance is created from the assembly that defines SysCtrl. Any failure,
                // including an unknown type, is logged and yields null.
                item.Type = item.Type.Replace("DravobexLib.", "PelteTor.Modules.");
                IModule ret = typeof(SysCtrl).Assembly.CreateInstance(item.Type) as IModule;
                // Submodule configuration files are resolved relative to the plugin folder.
                ret.Init(mConfig.GetRootPath() + "/Plugins/PluginDeviceTester/" + item.SysCfgFile, mConfig.GetRootPath() + "/Plugins/PluginDeviceTester/" + item.UsrCfgFile);
                return ret;
            }
            catch (Exception ex)
            {
                Log.Error(item.Type + ":" + ex.Message);
                return null;
            }
        }

        //---------------------------
        // 更新序列号
        //---------------------------
        public RespMsg RefreshSN(string sn)
        {
            RespMsg msg = new RespMsg();
            try
            {

                // ModuleSN changes before any check, so it holds the new serial even when the
                // database steps fail.
                ModuleSN = sn;
                if (string.IsNullOrEmpty(_usrCfg.DBIP))
                {
                    msg.Info = "测试数据库IP不得为空";
                    return msg;
                }
                if (!DBCommon.GetInstance().Init(_usrCfg.DBIP, _usrCfg.User1, _usrCfg.User2))
                {
                    msg.Info = "测试数据库" + _usrCfg.DBIP + "连接错误,请检查";
                    return msg;
                }

                // Each stored row for the serial is written into a record variable named by its
                // spec's Chinese description. SetVarValue saves the record file once per row.
                List<DBTestData> testDatas = DBCommon.GetInstance().GetTestData(ModuleSN, -1, -1);

                foreach (var t in testDatas)
                {
                    DBTestSpec spec = DBCommon.GetInstance().GetTestSpecItem(t.TestCodeID);
                    SetVarValue(spec.Description_CN, t.Result);
                }
                // Removing the handler before adding it keeps a single subscription of
                // Notify_SysStateChanged however often RefreshSN runs.
                SysCtrl.SysStateChanged -= Notify_SysStateChanged;
                SysCtrl.SysStateChanged += Notify_SysStateChanged;
                msg.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                msg.Info = ex.Message;
            }
            return msg;
        }

        //---------------------------
        // 获取测试数据
        //---------------------------
        public RespMsg GetTestDataInParams(string sn, List<DevTestParam> Params)
        {
            RespMsg msg = new RespMsg();
            try
            {

                // Matches the status module by serial, not by name. An unknown serial returns a
                // message with Result false.
                DevTestModule m = _status.Modules.FirstOrDefault(m => m.SN == sn);
                if (m == null)
                {
                    msg.Info = _sysCfg.Name + "找不到序列号为" + sn + "的模块，无法获取测试数据";
                    return msg;
                }

                Log.Info("获取" + sn + "的测试结果");
                // The module's TestDatas list is cleared and refilled in place, so holders of the
                // list see the new entries.
                List<DevTestData> modData = m.TestDatas;
                modData.Clear();
                foreach (var item in Params)
                {
                    DevTestData data = new DevTestData();
                    data.Name = item.Name;
                    data.Result = DevTestState.UnTested;

                    // Each parameter's latest stored result is fetched by its test code. With no
                    // result, the entry stays UnTested with an empty value and zero limits.
                    DBTestData tdata = DBCommon.GetInstance().GetLastTestData(sn, item.TestCode);
                    DBTestSpec spec = DBCommon.GetInstance().GetTestSpecItem(item.TestCode);
                    if (tdata != null)
                    {
                        data.MinValue = spec.Lower;
                        data.MaxValue = spec.Upper;
                        data.Value =tdata.Result;
                        // Any PassFail text containing P counts as Passed; everything else is
                        // Fail.
                        data.Result = tdata.PassFail.Contains("P")?DevTestState.Passed:DevTestState.Fail; 
                        data.TestDate = Convert.ToDateTime(tdata.ImportedDate).ToString("yyyy-MM-dd HH:mm:ss");
                        Log.Info($"--{spec.Description}[{spec.TestCode}] 值为{data.Value}, 允许范围({data.MinValue}~{data.MaxValue}) 结果{data.Result} ");
                    }
                    modData.Add(data);
                }
                Log.Info(sn + "的测试结果查询完成");
                msg.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                msg.Info = ex.Message;
            }
            return msg;
        }
        public RespMsg GetTestDataFromDB(string sn, ref List<DevTestData> tdatas, int testID=-1)
        {
            RespMsg msg = new RespMsg();
            try
            {
                // With testID -1, the id used is one less than the next id GetNextTestID reports,
                // which is the latest test for this serial.
                if (testID == -1)
                {
                    testID = DBCommon.GetInstance().GetNextTestID(sn,2)-1;
                }
                List<DBTestData> results = DBCommon.GetInstance().GetTestData(sn,3,testID);
                tdatas.Clear();
                foreach(var r in results)
                {
                    // Each row's Comments field is parsed as a JSON DevTestData. tdatas is cleared
                    // first, so an exception on a later row leaves it partly filled and Result
                    // false.
                    tdatas.Add(JsonConvert.DeserializeObject<DevTestData>(r.Comments));

                }

                msg.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                msg.Info = ex.Message;
            }
            return msg;
        }

        //---------------------------------
        // 连续运行
        //---------------------------------
        public void Run()
        {

        }
        //---------------------------------
        // 保存用户配置
        //---------------------------------
        public bool SaveUsrCfg()
        {
            // Writes the current user settings to the path captured in Init. Before Init that path
            // is empty.
            return mConfig.XmlWrite(_usrCfgFile, _usrCfg);
        }
        //---------------------------------
        // 用户参数操作
        //---------------------------------
        public void SetSeqState(string name, DevTestState state)
        {
            try
            {
                // Per-sequence results live as name/value params in SeqTestResults. An unknown
                // name adds a param, and a known one is overwritten. The whole record file is then
                // saved.
                int index = _records.SeqTestResults.Params.FindIndex(a => a.Name == name);
                if (index < 0)
                {
                    _records.SeqTestResults.Params.Add(new MtdValue.ParamValue(name, state));
                }
                else
                {
                    _records.SeqTestResults.Params[index].Value = state;
                }
                SaveRecordToXml();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }
        public DevTestState GetSeqState(string name)
        {
            try
            {
                int index = _records.SeqTestResults.Params.FindIndex(a => a.Name == name);
                if (index < 0)
                {
                    return DevTestState.UnTested;
                }
                // The stored value is cast back to DevTestState. A value of another type throws,
                // is caught, and yields UnTested.
                return (DevTestState)_records.SeqTestResults.Params[index].Value;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return DevTestState.UnTested;
        }
        /// <summary>
        /// Copies the saved per-sequence states onto every test item of every status module,
        /// matching by SeqName. Items whose sequence has no saved state become UnTested.
        /// </summary>
        public void RefreshSeqState()
        {
            foreach (var m in _status.Modules)
            {
                for (int i = 0; i < m.TestList.Count; i++)
                {
                    m.TestList[i].RunResult = GetSeqState(m.TestList[i].SeqName);
                }
            }
        }
        public List<DevTestData> GetVariables()
        {
            return _records.Variables;
        }

        //---------------------------------
        // 设置状态
        //---------------------------------
        bool _followInfo = false;
        /// <summary>
        /// Reacts only to transitions, because _lastState holds the state seen last. It reports run
        /// ends during a test, applies the error method when a run stops, and sets the indicator
        /// lights.
        /// </summary>
        private bool Notify_SysStateChanged(SysCtrlStatus status, SysCtrlUsrCfg cfg)
        {
            try
            {
                // Set after an Error report, so the next notification of any kind also reports the
                // run-step text, once.
                if (_followInfo)
                {
                    _followInfo = false;
                    string mesg = string.Format(" [运行信息]{0}; ", status.RunStep);
                    Notify_MesgChanged(mesg);
                }
                if (_lastState != status.RunState)
                {
                    // The end-of-run summary is reported only while a test is active. Stops
                    // outside a test are silent.
                    if (status.RunState == RUNState.Error || status.RunState == RUNState.Stop)
                    {
                        string mesg = string.Format("[结果]{0};  [序列]{1};  [方法]{2};  [运行时间]{3}/{4}min;  ", status.RunState.ToString(), status.SeqName, status.MtdName, status.NowTime, status.TotalTime);
                        if (_isTesting)
                        {
                            Notify_MesgChanged(mesg);
                            if (status.RunState == RUNState.Error)
                            {
                                _followInfo = true;
                            }
                        }
                    }
                    // Idle also counts as finished here. The error method is applied and
                    // _isTesting cleared, which lets Start launch a new run.
                    if (status.RunState == RUNState.Error || status.RunState == RUNState.Stop || status.RunState == RUNState.Idle)
                    {
                        ToErrorState();
                        _isTesting = false;
                    }
                    #region 指示灯
                    // All three lights are switched off through both SetGPIO and text commands,
                    // then one is switched on: 27 for Error, 28 for Pause, 29 for Ready or Finish.
                    // Other states leave all three off.
                    if (ThermCtrl != null)
                    {
                        ThermCtrl.SetGPIO(27, false);
                        ThermCtrl.SetGPIO(28, false);
                        ThermCtrl.SetGPIO(29, false);
                        ThermCtrl.SendData("C0..00SetGPIO 3 0", 0);
                        ThermCtrl.SendData("C0..00SetGPIO 4 0", 0);
                        ThermCtrl.SendData("C0..00SetGPIO 5 0", 0);
                        if (status.RunState == RUNState.Error)
                        {
                            ThermCtrl.SetGPIO(27, true);
                            ThermCtrl.SendData("C0..00SetGPIO 3 1", 0);
                        }
                        else if (status.RunState == RUNState.Pause)
                        {
                            ThermCtrl.SetGPIO(28, true);
                            ThermCtrl.SendData("C0..00SetGPIO 4 1", 0);
                        }
                        else if (status.RunState == RUNState.Ready || status.RunState == RUNState.Finish)
                        {
                            ThermCtrl.SetGPIO(29, true);
                            ThermCtrl.SendData("C0..00SetGPIO 5 1", 0);
                        }
                    }
                    #endregion

                    // Updated only inside the transition branch, so repeated notifications of the
                    // same state do nothing.
                    _lastState = status.RunState;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            // Exceptions in the handler are logged; it always returns true.
            return true;
        }
        /// <summary>
        /// Logs the message, inserts it into the database under test code TSDEV1000 with value 0
        /// and the message as comment, sets Status.MesgRun, then raises MesgChanged.
        /// </summary>
        private void Notify_MesgChanged(string mesg)
        {
            try
            {
                // Start and doUploadFile lock on the same object, so a message raised from another
                // thread waits while they hold it.
                lock (this)
                {
                    Log.Info(mesg);
                    InsertTestData("TSDEV1000", "0", mesg);

                    Status.MesgRun = mesg;
                    if (MesgChanged == null)
                    {
                        return;
                    }
                    MesgChanged(this);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }
        #region 方法解析
        /// <summary>
        /// Clears TestValue at position index in every status module, writing the failure text when
        /// the system is in Error. A module with fewer items throws, and the remaining modules are
        /// skipped after logging.
        /// </summary>
        private void DealResult(int index)
        {
            try
            {
                foreach (var m in _status.Modules)
                {
                    m.TestList[index].TestValue = "";
                    if (SysCtrl.Status.RunState == RUNState.Error)
                    {
                        m.TestList[index].TestValue = "测试失败";
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }
        /// <summary>
        /// Finds or creates the named variable. A null or empty data keeps the old value, so
        /// result-only calls change just the state. The date is always refreshed and the whole
        /// record file saved.
        /// </summary>
        private void SetVarValue(string name, string data, DevTestState state = DevTestState.UnChanged)
        {
            try
            {
                DevTestData item = _records.Variables.Find(a => a.Name == name);
                if (item == null)
                {
                    item = new DevTestData(name, data);
                    _records.Variables.Add(item);
                }
                if (!string.IsNullOrEmpty(data))
                {
                    item.Value = data;
                }
                item.TestDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                if (state != DevTestState.UnChanged)
                {
                    // NeedRecord only ever turns on here. Fail followed by Passed sets it, and
                    // Passed followed by Fail keeps whatever it was. Only InsertTestData2Xml
                    // clears it.
                    item.NeedRecord = item.NeedRecord || (item.Result == DevTestState.Fail && state == DevTestState.Passed);
                    item.Result = state;
                }

                SaveRecordToXml();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);

            }
        }
        /// <summary>
        /// Resets every record param and every variable value to -1, with UnTested results and a
        /// fixed date. Drops all per-sequence states, then reloads database results for ModuleSN
        /// before saving.
        /// </summary>
        public void ClearData()
        {
            try
            {
                foreach (var r in _records.Lists)
                {
                    foreach (var p in r.Params)
                    {
                        p.Value = "-1";
                    }
                }
                _records.SeqTestResults.Params.Clear();
                foreach (var v in _records.Variables)
                {
                    v.Value = "-1";
                    v.Result = DevTestState.UnTested;
                    v.TestDate = "2019-01-01 00:00:00";
                }
                // Values that exist in the database for ModuleSN come back after the reset.
                RefreshSN(ModuleSN);
                SaveRecordToXml();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }
        /// <summary>
        /// Creates enabled submodules only when SysCtrl is set, registering their errors and method
        /// items. Then it finds the chroma interface and the test tool board among all modules, and
        /// binds user-configured test modules to system modules of the same name.
        /// </summary>
        public void SetModules(List<IModule> modules)
        {
            try
            {
                // The caller's list is kept and appended to, so created submodules also show up in
                // it.
                _modules = modules;
                if (SysCtrl != null)
                {
                    for (int i = 0; i < _sysCfg.Modules.Count; i++)
                    {
                        if (_sysCfg.Modules[i].Available)
                        {
                            IModule module = CreateModule(_sysCfg.Modules[i]);
                            if (module == null)
                            {
                                continue;
                            }
                            ErrorHandler.GetInstance().AddErrorCfgList(module.GetErrorCfgs());
                            MtdInterface.GetInstance().AddMtdItems(module.GetMtdItems());
                            _modules.Add(module);
                        }
                    }
                }
                foreach (var m in _modules)
                {
                    if (m is ProChromInterface)
                    {
                        _prochroma = m as ProChromInterface;
                    }
                    else if (m is P60040 && m.GetName() == "测试工具控制板")
                    {
                        // The board needs both the P60040 type and the test tool board name.
                        // RefreshSN then loads results for the board's serial.
                        _thermCtrl = m as P60040;
                        RefreshSN(_thermCtrl.SN);
                    }
                }
                foreach (var item in SysCtrl.Modules)
                {
                    // Each user-configured module whose Name equals a system module's name gets
                    // that module and its serial and is appended to the status list. A second call
                    // appends it again.
                    DevTestModule m = _usrCfg.Modules.FirstOrDefault(a => a.Name == item.GetName());
                    if (m != null)
                    {
                        m.Module = item;
                        m.SN = item.SN;
                        _status.Modules.Add(m);
                        _status.SNs[item.GetName()] = item.SN;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }

        }
        //---------------------------------
        // 设置运行状态
        //---------------------------------
        public void SetRunState(RUNState state)
        {
        }
        //---------------------------------
        // 执行方法步骤
        //---------------------------------
        public bool SetMtdValue(MtdValue data)
        {
            try
            {
                stepFunc func = null;
                if (_usrCfg == null)
                {
                    return false;
                }
                if (!_usrCfg.IsEnable)
                {
                    return false;
                }
                // Runs only when enabled, for a registered step name with exactly two params,
                // which are passed as strings. The handler's bool becomes the step result, and an
                // exception is logged and gives false.
                if (_stepFuncs.TryGetValue(data.Name, out func) && data.Params.Count == 2)
                {
                    return func(data, data.Name, data.Params[0].Value.ToString(), data.Params[1].Value.ToString());
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return false;
        }
        public DataStruct GetData(string key)
        {
            return null;
        }
        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }
        //---------------------------------
        // 获取模块名称
        //---------------------------------
        public string GetName()
        {
            if (_sysCfg == null)
            {
                return "";
            }
            return _sysCfg.Name;
        }
        //---------------------------------
        // 获取错误配置列表
        //---------------------------------
        public List<ErrorCfg> GetErrorCfgs()
        {
            // Stamps each error entry with this module's id, then returns the same list.
            foreach (var e in _sysCfg.ErrorList)
            {
                e.ModuleId = _sysCfg.ModuleId;
            }
            return _sysCfg.ErrorList;
        }
        //---------------------------------
        // 获取方法项
        //---------------------------------
        public List<MtdItem> GetMtdItems()
        {
            return _sysCfg.MtdList;
        }
        //---------------------------------
        // 获取状态
        //---------------------------------
        public ModuleState GetState()
        {
            if (bIsConnect)
            {
                return ModuleState.Ready;
            }
            return ModuleState.Init;
        }
        public string GetVersion()
        {
            return _version;
        }
        public string GetSN(SEPC.MODULE_ID id)
        {
            return "";
        }
        //---------------------------------
        // 运行方法
        //---------------------------------
        public void RunCmd(string cmd)
        {
            // Wraps the command text in a single DataStruct and hands it to DataChanged listeners.
            try
            {
                DataStruct ds = new DataStruct();
                ds.Name = cmd;
                List<DataStruct> datas = new List<DataStruct>();
                datas.Add(ds);
                if (DataChanged != null)
                {
                    DataChanged.Invoke(datas);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }
        #endregion
        /// <summary>
        /// Returns only variables flagged NeedRecord, that is, ones that went from Fail to Passed
        /// in SetVarValue.
        /// </summary>
        public List<DevTestData> GetDataForRecord()
        {
            return Records.Variables.FindAll(a => a.NeedRecord);
        }

        #region 测试控制部分
        /// <summary>
        /// Serial last given to RefreshSN. It also prefixes the comment in the three-argument
        /// InsertTestData.
        /// </summary>
        public string ModuleSN = "";
        /// <summary>
        /// Fixed list of view files returned by GetDeviceView.
        /// </summary>
        private ViewState _deviceView = new ViewState()
        {
            ViewList = new List<ViewItem>()
            {
                new ViewItem() { name = "自动测试架", mString = "/Plugins/PluginDeviceTester/DeviceTester.json" },
                new ViewItem() { name = "连接示意图", mString = "/Plugins/PluginDeviceTester/Connection.json" }
            }
        };
        /// <summary>
        /// Holds the tester's own serial and current test id, filled by ThreadConnect and
        /// RefreshTestInfo. Every InsertTestData call takes the test id from here.
        /// </summary>
        private DBTestData mTestData = new DBTestData();
        /// <summary>
        /// serialReads maps a port name to its pending read task, so a compare step can wait on a
        /// read started earlier. serialPorts keeps each port opened by name so later steps reuse
        /// it.
        /// </summary>
        private ConcurrentDictionary<string, Task<string>> serialReads = new ConcurrentDictionary<string, Task<string>>();
        private List<SerialPort> serialPorts = new List<SerialPort>();
        /// <summary>
        /// 刷新测试信息
        /// </summary>
        private RespMsg RefreshTestInfo()
        {
            // Reads the tester serial from local service data under key P5100 and asks the
            // database for the next test id of spec TSDEV1000. Result is never set true, so
            // callers use mTestData rather than the message.
            RespMsg msg = new RespMsg();
            Sqliter.ServiceData sData = Sqliter.GetInstance().GetServiceData("P5100");
            string testCode = "TSDEV1000";
            DBTestSpec spec = DBCommon.GetInstance().GetTestSpecItem(testCode);
            // An id of 0 is treated as an unknown test code, and mTestData is left unchanged.
            if (spec.id == 0)
            {
                msg.Info = "找不到TestCode:" + testCode;
                return msg;
            }
            mTestData.ModuleSN = sData.SN;
            mTestData.TestID = DBCommon.GetInstance().GetNextTestID(sData.SN, spec.id);
            return msg;
        }
        /// <summary>
        /// 清空测试数据
        /// </summary>
        /// <returns></returns>
        public RespMsg ClearTest()
        {
            RespMsg msg = new RespMsg();
            // Empties the variable list entirely, unlike ClearData, which keeps the variables and
            // resets their values.
            Records.Variables.Clear();
            msg.Result = SaveRecordToXml();
            if (!msg.Result)
            {
                msg.Info = "清除后的数据保存错误";
            }
            return msg;
        }

        //------------------------------------
        // 静置
        //------------------------------------
        public RespMsg Cooldown()
        {
            // The sequence name comes from user settings. RunSeqWithName prefixes it with each
            // module's name.
            return RunSeqWithName(_usrCfg.CooldownName);
        }
        //------------------------------------
        // 烘干
        //------------------------------------
        public RespMsg Bakeout()
        {
            return RunSeqWithName(_usrCfg.BakeoutName);
        }
        public RespMsg RunSeqWithName(string name)
        {
            RespMsg msg = new RespMsg();
            try
            {
                // Clears a pending stop request before the new run.
                _needStop = false;
                List<DevTestModule> modules = _status.Modules;
                ISeqService seqService = SeqInterface.GetInstance();
                Sequence mainSeq = new Sequence();
                mainSeq.Name = name;
                if (modules.Count > 0)
                {
                    // Example: module name A and name X.seq load sequence AX.seq. Each of its
                    // items gets the module serial as sample name, and [SN_..] placeholders in
                    // save paths are resolved. A missing sequence returns Result false before
                    // anything is applied.
                    string seqName = modules[0].Name + name;
                    Sequence seq = seqService.LoadFromName(seqName);
                    if (seq == null)
                    {
                        msg.Info = "<TESTER> " + seqName + " sequence is not found";
                        Log.Error(msg.Info);
                        return msg;
                    }
                    foreach (var item in seq.List)
                    {
                        item.SampleName = modules[0].SN;
                        item.Comment = seqName;
                        item.SavePath = ParseSNFromParam(item.SavePath);
                        mainSeq.List.Add(item);
                    }
                }
                if (modules.Count > 1)
                {
                    // The second list is enabled only when a second module exists. Modules beyond
                    // two are not used.
                    mainSeq.OpenSeq2 = true;
                    string seqName = modules[1].Name + name;
                    Sequence seq = seqService.LoadFromName(seqName);
                    if (seq == null)
                    {
                        msg.Info = "<TESTER> " + seqName + " sequence is not found";
                        Log.Error(msg.Info);
                        return msg;
                    }
                    foreach (var item in seq.List)
                    {
                        item.SampleName = modules[1].SN;
                        item.Comment = seqName;
                        item.SavePath = ParseSNFromParam(item.SavePath);
                        mainSeq.List2.Add(item);
                    }
                }
                msg = seqService.Apply(mainSeq);
                if (!msg.Result)
                {
                    Log.Error(msg.Info);
                    return msg;
                }

                if (this.SysCtrl.GetState() == RUNState.Error)
                {
                    this.SysCtrl.Stop();
                    this.SysCtrl.Stop();
                }
                // One run is started. The method returns after a further two-second pause, so
                // callers see the system after it has left idle.
                this.SysCtrl.Start(1, true);
                Thread.Sleep(2000);
                msg.Result = true;

            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return msg;
        }
        //-----------------------------------
        // 启动运行
        //-----------------------------------
        public RespMsg Start()
        {
            RespMsg msg = new RespMsg();
            try
            {
                // Refreshes the name-to-serial map from each bound module before taking the lock.
                // A status module without a bound Module throws here, and Start returns Result
                // false.
                foreach (var m in _status.Modules)
                {
                    _status.SNs[m.Name] = m.Module.SN;
                }

                lock (this)
                {
                    // A second Start while a run is active, or while the system is busy, returns a
                    // message with Result false.
                    if (_isTesting)
                    {
                        msg.Info = "当前正在运行,请勿重复运行";
                        return msg;
                    }
                    if (!this.SysCtrl.IsIdle())
                    {
                        msg.Info = "系统未处于空闲状态，无法运行";
                        return msg;
                    }

                    // RefreshTestInfo fills mTestData. A missing spec does not stop the run; only
                    // its Info text is carried.
                    msg = RefreshTestInfo();
                    // A test id of 1 means no earlier test for this serial. Records are reset, and
                    // the root Methods/Error.pm is renamed to Error2.pm. A failed rename is logged
                    // and ignored.
                    if (mTestData.TestID == 1)
                    {
                        Log.Info("这是该仪器第一次进行测试，将数据测试清空并修改Error方法名称");
                        ClearData();
                        try
                        {
                            File.Move(mConfig.GetRootPath() + "/Methods/Error.pm", mConfig.GetRootPath() + "/Methods/Error2.pm");
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                        }
                    }
                    // The database must connect before _isTesting is set, so a failed connection
                    // leaves the tester free to start again.
                    if (!DBCommon.GetInstance().Init(_usrCfg.DBIP, _usrCfg.User1, _usrCfg.User2))
                    {
                        msg.Info = "数据库无法连接,无法运行测试";
                        return msg;
                    }
                    _isTesting = true;
                    // With RunSeqSeparately, or with a single module, only module 0's items run
                    // one by one. Otherwise ThreadRun merges up to two modules into one sequence.
                    if (_usrCfg.RunSeqSeparately || _status.Modules.Count == 1)
                    {
                        _testThread = new Thread(ThreadRunSeparately);
                        _testThread.IsBackground = true;
                        _testThread.Start(0);
                    }
                    else
                    {
                        _testThread = new Thread(ThreadRun);
                        _testThread.IsBackground = true;
                        _testThread.Start();
                    }
                }
                
                msg.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return msg;
        }
        /// <summary>
        /// ThreadRunSeparately polls _needStop after each item. _isTesting keeps Start from
        /// launching a second run.
        /// </summary>
        bool _needStop = false;
        bool _isTesting = false;
        //-----------------------------------
        // 停止运行
        //-----------------------------------
        public RespMsg Stop()
        {
            RespMsg msg = new RespMsg();
            try
            {
                // The flag takes effect in ThreadRunSeparately once the current item's wait
                // returns.
                this.SysCtrl.Stop();
                _needStop = true;
                msg.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                msg.Info = ex.Message;
            }
            return msg;
        }
        public void RecordSeq()
        {
            string mesg = string.Format("开始运行--序列:{0};", this.SysCtrl.Status.SeqName);
            Notify_MesgChanged(mesg);
        }
        private void WaitSeqStop()
        {
            try
            {
                // Polls once a second until SysCtrl is idle or in Error. There is no timeout, so
                // the calling thread waits as long as the run lasts.
                while (!this.SysCtrl.IsIdle() && this.SysCtrl.Status.RunState != RUNState.Error)
                {
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }
        #endregion

        #region 打印
        /// <summary>
        /// Queues a print job in the printer database for module m. Connection and job fields come
        /// from user settings. Then come SN and date entries, followed by four entries per data
        /// item: value, Min, Max and Result. Empty data, a failed connection or a failed insert
        /// return Result false.
        /// </summary>
        public RespMsg Print(DevTestModule m, List<DevTestData> datas)
        {

            RespMsg msg = new RespMsg();
            try
            {
                if (datas.Count < 1)
                {
                    msg.Info = "There is no test data to print fo " + m.Name;
                    return msg;
                }
                // Connection success is judged by the reply text containing "successfully".
                if (!UniPrinter.GetInstance().Init(_usrCfg.PrintIP, _usrCfg.User3, _usrCfg.User4).Contains("successfully"))
                {
                    msg.Info = "Failed to connect to Printer DB";
                    return msg;
                }
                PrintItem item = new PrintItem();
                item.status = _usrCfg.DefaultStatus;
                item.printerID = _usrCfg.PrinterId;
                item.office = _usrCfg.Office;
                item.printFile = m.PrintFile;
                item.quantity = _usrCfg.PrintNum;
                item.owner_id = mTestData.ModuleSN;
                item.printuser = m.SN;
                item.comments = mTestData.ModuleSN + "->" + item.printuser;
                // The serial comes from _status.SNs by module name, filled by SetModules or Start.
                // An absent name throws, and the job is not inserted.
                AddInfo2Item(ref item, "SN", _status.SNs[m.Name]);
                // The first data item's date is used for the whole job.
                AddInfo2Item(ref item, "DateTime", datas[0].TestDate);
                foreach (var d in datas)
                {
                    AddInfo2Item(ref item, d.Name, d.Value);
                    AddInfo2Item(ref item, d.Name + "Min", d.MinValue.ToString());
                    AddInfo2Item(ref item, d.Name + "Max", d.MaxValue.ToString());
                    AddInfo2Item(ref item, d.Name + "Result", d.Result.ToString());
                }
                if (!UniPrinter.GetInstance().InsertPrintItem(item))
                {
                    msg.Info = "Print failed";
                    return msg;
                }
                msg.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return msg;
        }
        private void AddInfo2Item(ref PrintItem item, string name, string value)
        {
            try
            {
                // TaskId is copied from item.id at the moment the entry is added.
                PrintInfo info = new PrintInfo()
                {
                    TaskId = item.id,
                    ParamName = name,
                    ParamValue = value,
                    cell = "",
                };
                item.Infos.Add(info);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }
        #endregion

        #region testItems define

        /// <summary>
        /// Loads Error.pm from the plugin's Methods folder, takes the method's values at moment 0,
        /// and applies them to the system. A missing file is skipped and still returns true.
        /// </summary>
        private bool ToErrorState()
        {
            try
            {
                // This is the plugin's Methods folder, not the root Methods folder where Start
                // renames Error.pm.
                string path = mConfig.GetRootPath() + "/Plugins/PluginDeviceTester/Methods/Error.pm";
                if (File.Exists(path))
                {
                    MtdValues mtds = MtdInterface.GetInstance().Load(path, false);
                    MtdValues mval = MtdInterface.GetInstance().GetMtdMoment(mtds, 0);
                    SysCtrl.ToMtdState(ref mval);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// Maps a text to a module id; unknown text returns 0.
        /// </summary>
        private SEPC.MODULE_ID GetTestModule(string str)
        {
            SEPC.MODULE_ID ret = 0;
            switch (str)
            {
                case "Inlet":
                    ret = SEPC.MODULE_ID.LIQUID_INLET1;
                    break;
                case "Detector":
                    ret = SEPC.MODULE_ID.LIQUID_DETECTER1;
                    break;
                case "Aux":
                    ret = SEPC.MODULE_ID.LIQUID_TANK3;
                    break;
                default:
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Example: reply "X OK,1,2" gives sValues OK, 1, 2 and returns true. A reply with no space
        /// throws inside and returns false.
        /// </summary>
        private bool GetValues(string sRecv, ref string[] sValues)
        {
            try
            {
                string[] sArray = sRecv.Split(' ');
                sValues = sArray[1].Split(',');
                if (sValues[0] == "OK")
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Unknown text falls back to N2; ArMe maps to ArCH4.
        /// </summary>
        private GAS_TYPE GetGasType(string str)
        {
            GAS_TYPE ret = GAS_TYPE.N2;
            switch (str)
            {
                case "N2":
                    ret = GAS_TYPE.N2;
                    break;
                case "H2":
                    ret = GAS_TYPE.H2;
                    break;
                case "He":
                    ret = GAS_TYPE.He;
                    break;
                case "ArMe":
                    ret = GAS_TYPE.ArCH4;
                    break;
                case "Ar":
                    ret = GAS_TYPE.Ar;
                    break;
                case "Air":
                    ret = GAS_TYPE.Air;
                    break;
                default:
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Replaces each [name] with GetDataFromName's value and evaluates the text with
        /// DataTable.Compute. Example: with variable A = 2, "[A]*3+1" becomes "2*3+1" and gives 7.
        /// An unknown name is inserted as its own text.
        /// </summary>
        private double GetDataFromFormula(string formula)
        {
            string pattern = "\\[.*?\\]";
            Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
            MatchCollection mc = r.Matches(formula);
            foreach (var m in mc)
            {
                string name = m.ToString().Trim(new char[] { '[', ']' });
                string value = GetDataFromName(name);
                // Replace swaps every occurrence, so a name used twice is fully replaced on its
                // first match.
                formula = formula.Replace("[" + name + "]", value);
            }
            DataTable dt = new DataTable();
            return AConvert.ToDouble(dt.Compute(formula, ""));
        }
        /// <summary>
        /// Same substitution as GetDataFromFormula, without evaluation. An exception returns the
        /// text substituted so far.
        /// </summary>
        private string GetStrWithVars(string str)
        {
            try
            {
                string pattern = "\\[.*?\\]";
                Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
                MatchCollection mc = r.Matches(str);
                foreach (var m in mc)
                {
                    string name = m.ToString().Trim(new char[] { '[', ']' });
                    string value = GetDataFromName(name);
                    str = str.Replace("[" + name + "]", value);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return str;
        }
        /// <summary>
        /// Looks in record variables first, then in system data, and finally returns the name
        /// itself. Literal numbers therefore pass through unchanged: "5" stays "5".
        /// </summary>
        private string GetDataFromName(string name)
        {
            DevTestData data = _records.Variables.Find(a => a.Name == name);
            if (data != null)
            {
                return data.Value;
            }
            DataStruct item = this.SysCtrl.GetData(name);
            if (item != null)
            {
                return item.Value.ToString();
            }
            return name;
        }
        /// <summary>
        /// Serializes the named record list to JSON and inserts it against the tester serial under
        /// test code TSP510032. The record name is the value and the JSON is the comment. An
        /// unknown record returns false.
        /// </summary>
        private bool SaveRecordToDB(string recName)
        {
            try
            {
                MtdValue value = _records.Lists.Find(a => a.Name == recName);
                if (value == null)
                {
                    return false;
                }
                else
                {

                    InsertTestData(mTestData.ModuleSN, "TSP510032", recName, JsonConvert.SerializeObject(value));
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
        /// <summary>
        /// Sets param recIndex of the named record and writes varName into its semicolon Context.
        /// Slot 0 holds the save time and slot recIndex+1 the variable name, with blank slots added
        /// as needed. Example: Context "t;a" and recIndex 2 with name v gives "now;a; ;v". An
        /// unknown record, or an index past the params, returns false without saving.
        /// </summary>
        private bool SaveRecordToXml(string recName, int recIndex, string varName, object value)
        {
            MtdValue ret = _records.Lists.Find(a => a.Name == recName);
            if (ret == null)
            {
                return false;
            }
            else if (recIndex >= ret.Params.Count)
            {
                return false;
            }
            else
            {
                ret.Params[recIndex].Value = value;
                string dateValue = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string[] sContexts = ret.Context.Split(';');
                List<string> slots = new List<string>();
                for (int i = 0; i < sContexts.Length; i++)
                {
                    slots.Add(sContexts[i]);
                }
                // Pads with single spaces so that slot recIndex+1 exists.
                while (slots.Count < recIndex + 2)
                {
                    slots.Add(" ");
                }
                slots[recIndex + 1] = varName;
                slots[0] = dateValue;
                string context = "";
                for (int i = 0; i < slots.Count; i++)
                {
                    context += slots[i];
                    if (i < slots.Count - 1)
                    {
                        context += ";";
                    }
                }
                ret.Context = context;
                return SaveRecordToXml();
            }
        }
        /// <summary>
        /// Writes the whole _records object to the records file. Most mutators call this after each
        /// change.
        /// </summary>
        private bool SaveRecordToXml()
        {
            return mConfig.XmlWrite(_recordsFile, _records);
        }

        /// <summary>
        /// Relative standard deviation in percent, using the sample deviation (n-1). Fewer than two
        /// values, or a zero sum, give 0. Example: 9, 10, 11 give mean 10, squared deviations
        /// summing to 2, sqrt(2/2) = 1, so 10.
        /// </summary>
        private double GetRSD(List<double> values)
        {
            double ret = double.NaN;
            try
            {
                double sum = 0;
                if (values.Count < 2)
                {
                    return 0;
                }
                foreach (var d in values)
                {
                    sum += d;
                }
                if (sum == 0)
                {
                    return 0;
                }
                double avgValue = sum / values.Count;
                sum = 0;
                foreach (var d in values)
                {
                    sum += (d - avgValue) * (d - avgValue);
                }
                ret = Math.Sqrt(sum / (values.Count - 1)) / avgValue * 100;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return ret;
        }
        /// <summary>
        /// Splits the points into blocks of 20*interval. In each block, offsets 1 to 20*time-1 form
        /// a window, and its max-min spread is taken at offset 20*time. The smallest spread times
        /// 0.8 is returned. Example: interval 3, time 1 gives blocks of 60 points and windows of
        /// offsets 1 to 19, closed at offset 20. With no closed window the result is
        /// double.MaxValue times 0.8.
        /// </summary>
        private double CalcSignalNoise(DateValues data, int interval, int time)
        {
            double minSpread = double.MaxValue;
            double windowMax = double.MinValue;
            double windowMin = double.MaxValue;
            for (int i = 0; i < data.List.Count; i++)
            {
                int index = i % (20 * interval);
                if (index > 0 && index < 20 * time)
                {
                    if (windowMax < data.List[i].Value)
                    {
                        windowMax = data.List[i].Value;
                    }
                    if (windowMin > data.List[i].Value)
                    {
                        windowMin = data.List[i].Value;
                    }
                }
                else if (index == 20 * time)
                {
                    if (minSpread > (windowMax - windowMin))
                    {
                        minSpread = windowMax - windowMin;
                    }
                    windowMax = double.MinValue;
                    windowMin = double.MaxValue;
                }
            }
            return minSpread * 0.8;
        }
        /// <summary>
        /// Peak-to-peak spread of values whose Time lies strictly between start and end.
        /// </summary>
        private double CalcSignalDrift(DateValues data, double startTime, double endTime)
        {
            double max = data.List.Where(a => (a.Time > startTime && a.Time < endTime)).MaxBy(b => b.Value).Value;
            double min = data.List.Where(a => (a.Time > startTime && a.Time < endTime)).MinBy(b => b.Value).Value;
            return max - min;
        }
        /// <summary>
        /// Average of values whose Time lies strictly between start and end.
        /// </summary>
        private double CalcSignalData(DateValues data, double startTime, double endTime)
        {
            return data.List.Where(a => (a.Time > startTime && a.Time < endTime)).Average(b => b.Value);
        }
        /// <summary>
        /// An existing variable gets the new value, result, limits and date, and its NeedRecord is
        /// cleared. Otherwise the given object itself is added. The record file is then saved.
        /// </summary>
        private void InsertTestData2Xml(DevTestData data)
        {
            try
            {
                DevTestData t = _records.Variables.Find(a => a.Name == data.Name);
                if (t != null)
                {
                    t.Value = data.Value;
                    t.Result = data.Result;
                    t.MinValue = data.MinValue;
                    t.MaxValue = data.MaxValue;
                    t.TestDate = data.TestDate;
                    t.NeedRecord = false;

                }
                else
                {
                    Records.Variables.Add(data);
                }
                SaveRecordToXml();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
        /// <summary>
        /// 插入测试数据最基本方法,参数为序列号,测试项,数值,备注,对应xml变量名
        /// </summary>
        public DBTestData InsertTestData(string SN, string testCode, string value, string comment = "", string varName = "")
        {
            // An unknown code (id 0) logs and returns null before anything is stored.
            DBTestSpec spec = DBCommon.GetInstance().GetTestSpecItem(testCode);
            if (spec.id == 0)
            {
                Log.Error("找不到TestCode" + testCode);
                return null;
            }
            DBTestData testData = new DBTestData();
            testData.ModuleSN = SN;
            testData.TestCodeID = spec.id;
            // All inserts of the current run share the test id held in mTestData.
            testData.TestID = mTestData.TestID;
            testData.Result = value;
            testData.ValidFlag = "T";
            testData.Comments = "[" + SN + "]" + comment;
            // Only specs of type double are range-checked, inclusive at both ends; other types
            // always pass. Example: with Lower 1 and Upper 5, "5" gives P and "5.1" gives F.
            if (spec.Type == "double")
            {
                double val = AConvert.ToDouble(testData.Result);
                if (val >= spec.Lower && val <= spec.Upper)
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

            // With a variable name, the record XML is updated before the database insert, so it
            // changes even when the insert then fails.
            if (!string.IsNullOrEmpty(varName))
            {
                DevTestData data = new DevTestData
                {
                    Name = varName,
                    Value = testData.Result,
                    Result = testData.PassFail == "P" ? DevTestState.Passed : DevTestState.Fail,
                    TestDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    MinValue = spec.Lower,
                    MaxValue = spec.Upper
                };
                InsertTestData2Xml(data);
            }
            if (!DBCommon.GetInstance().InsertTestData(testData))
            {
                Log.Error(string.Format("测试数据插入失败 {0}  {1}  {2}  {3} {4} {5}", testData.ModuleSN, testData.TestCodeID, testData.TestID, testData.Result, testData.ValidFlag, testData.Comments));
                return null;
            }

            return testData;
        }
        /// <summary>
        /// 插入测试数据最基本方法
        /// </summary>
        public DBTestData InsertTestData(string testCode, string value, string comment = "")
        {
            DBTestSpec spec = DBCommon.GetInstance().GetTestSpecItem(testCode);
            if (spec.id == 0)
            {
                Log.Error("找不到TestCode" + testCode);
                return null;
            }
            DBTestData testData = new DBTestData();
            // Unlike the five-argument form, the serial is the tester's own from mTestData, the
            // comment prefix uses ModuleSN, and no record variable is written.
            testData.ModuleSN = mTestData.ModuleSN;
            testData.TestCodeID = spec.id;
            testData.TestID = mTestData.TestID;
            testData.Result = value;
            testData.ValidFlag = "T";
            testData.Comments = "[" + ModuleSN + "]" + comment;
            if (spec.Type == "double")
            {
                double val = AConvert.ToDouble(testData.Result);
                if (val >= spec.Lower && val <= spec.Upper)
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

            if (!DBCommon.GetInstance().InsertTestData(testData))
            {
                Log.Error(string.Format("测试数据插入失败 {0}  {1}  {2}  {3} {4} {5}", testData.ModuleSN, testData.TestCodeID, testData.TestID, testData.Result, testData.ValidFlag, testData.Comments));
                return null;
            }
            return testData;
        }
        #endregion
        /// <summary>
        /// Runs the items of the module at index obj one at a time. For each marked item it loads
        /// the sequence, starts it with the item's run count, waits for the system to stop, and
        /// stores Passed or Fail for that sequence. An Error result, a Stop request or a missing
        /// sequence ends the loop. _isTesting is cleared when the thread ends.
        /// </summary>
        private void ThreadRunSeparately(Object obj)
        {
            try
            {
                _needStop = false;
                int index = AConvert.ToInt32(obj);
                List<DevTestModule> modules = _status.Modules;
                if (modules.Count <= index)
                {
                    return;
                }
                DevTestModule module = modules[index];
                // Only marked items are reset to Idle. Unmarked items that are not already Idle
                // keep their old status and are skipped, not marked Ignored.
                for (int i = 0; i < module.TestList.Count; i++)
                {
                    if (module.TestList[i].NeedRun)
                    {
                        module.TestList[i].RunStatus = DevTestRunID.Idle;
                    }
                }
                for (int i = 0; i < module.TestList.Count; i++)
                {
                    if (module.TestList[i].RunStatus == DevTestRunID.Idle)
                    {
                        if (module.TestList[i].NeedRun)
                        {
                            string seqName = module.TestList[i].SeqName;
                            Sequence seq = SeqInterface.GetInstance().LoadFromName(seqName);
                            if (seq == null)
                            {
                                mMessageBox.ShowWarning(seqName + "序列不存在");
                                break;
                            }
                            foreach (var s in seq.List)
                            {
                                s.SavePath = ParseSNFromParam(s.SavePath);

                            }
                            // The loaded sequence, with resolved save paths, becomes the current
                            // one before Start.
                            SeqInterface.GetInstance().CurSeq = seq;

                            ShowError = module.TestList[i].ShowError;
                            this.SysCtrl.Start(module.TestList[i].RunNum, true);
                            module.TestList[i].RunStatus = DevTestRunID.Running;
                            // RecordSeq reads the sequence name only after this pause, and
                            // WaitSeqStop then begins polling.
                            Thread.Sleep(2000);
                            RecordSeq();
                            WaitSeqStop();
                            module.TestList[i].RunStatus = DevTestRunID.Finish;
                            // The state after the wait decides the result. Error fails the
                            // sequence and ends the loop. Any other end state, including a user
                            // Stop, is saved as Passed, and a stop request then ends the loop.
                            if (this.SysCtrl.Status.RunState == RUNState.Error)
                            {
                                SetSeqState(module.TestList[i].SeqName, DevTestState.Fail);
                                _needStop = true;
                            }
                            else
                            {
                                SetSeqState(module.TestList[i].SeqName, DevTestState.Passed);
                            }
                            RefreshSeqState();

                            if (_needStop)
                            {
                                _needStop = false;
                                break;
                            }
                            // Runs only when the loop continues. It uses i as the index into every
                            // status module's list.
                            DealResult(i);
                        }
                        else
                        {
                            module.TestList[i].RunStatus = DevTestRunID.Ignored;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            _isTesting = false;
        }
        private void ThreadRun()
        {
            try
            {
                // Unlike ThreadRunSeparately, missing sequences are logged and skipped, and the
                // thread does not wait for the run. _isTesting clears about two seconds after
                // Start, and the state handler also clears it on Stop, Error or Idle.
                _needStop = false;
                List<DevTestModule> modules = _status.Modules;
                ISeqService seqService = SeqInterface.GetInstance();
                Sequence mainSeq = new Sequence();
                mainSeq.Name = "Tester";
                // Marked items of module 0 are concatenated in list order into List, and those of
                // module 1 into List2. Each sequence item gets its module's serial as sample name.
                if (modules.Count > 0)
                {
                    foreach (DevTestItem item in modules[0].TestList)
                    {
                        if (item.NeedRun)
                        {
                            Sequence itemSeq = seqService.LoadFromName(item.SeqName);
                            if (itemSeq == null)
                            {
                                Log.Error("<TESTER> " + item.SeqName + " sequence is not found");
                                continue;
                            }
                            foreach (var i in itemSeq.List)
                            {
                                i.SampleName = modules[0].SN;
                                i.Comment = item.SeqName;
                                i.SavePath = ParseSNFromParam(i.SavePath);
                                mainSeq.List.Add(i);
                            }
                        }
                    }
                }
                if (modules.Count > 1)
                {
                    mainSeq.OpenSeq2 = true;
                    foreach (DevTestItem item in modules[1].TestList)
                    {
                        if (item.NeedRun)
                        {
                            Sequence itemSeq = seqService.LoadFromName(item.SeqName);
                            if (itemSeq == null)
                            {
                                Log.Error("<TESTER> " + item.SeqName + " sequence is not found");
                                continue;
                            }
                            foreach (var i in itemSeq.List)
                            {
                                i.SampleName = modules[1].SN;
                                i.Comment = item.SeqName;
                                i.SavePath = ParseSNFromParam(i.SavePath);
                                mainSeq.List2.Add(i);
                            }
                        }
                    }
                }
                // When Apply fails, the thread returns early but still clears _isTesting below.
                RespMsg msg = seqService.Apply(mainSeq);
                if (!msg.Result)
                {
                    Log.Error(msg.Info);
                    return;
                }

                this.SysCtrl.Start(1, true);
                Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            _isTesting = false;
        }
        Thread _connectThread = null;
        /// <summary>
        /// Previous system state seen by Notify_SysStateChanged. It starts at Idle, so a first Idle
        /// notification causes no action.
        /// </summary>
        RUNState _lastState = RUNState.Idle;
        Thread _testThread = null;
        /// <summary>
        /// Background setup and monitor. It takes database credentials from the FTP config when
        /// present, rebuilds record variables from record Context strings, connects to the
        /// database, and fetches the next test id. It then raises the startup errors and, every
        /// five seconds, updates the function error from ThermCtrl. It returns only if an exception
        /// ends it.
        /// </summary>
        private void ThreadConnect()
        {
            try
            {
                // FTP config values override the user settings in memory only; they are not saved.
                FtpHelper.FTPConfigSysCfg cfg = FtpHelper.ReadFTPConfig();
                if (cfg != null)
                {
                    _usrCfg.DBIP = cfg.DBIP;
                    _usrCfg.User1 = cfg.User1;
                    _usrCfg.User2 = cfg.User2;
                }
                Sqliter.ServiceData sData = Sqliter.GetInstance().GetServiceData("P5100");
                _records.DeviceSN = sData.SN;
                if (_records != null)
                {
                    // Each Context is "date;name1;name2;...", as written by SaveRecordToXml. Name
                    // j takes param j's value and the date in slot 0. Example: "d;A;B" with params
                    // 3 and 4 sets A to 3 and B to 4, both dated d.
                    foreach (var v in _records.Lists)
                    {
                        string[] strs = v.Context.Split(';');
                        if (strs.Length >= 2)
                        {
                            int p = 0;
                            for (int j = 0; j < strs.Length - 1 && j < v.Params.Count; j++)
                            {
                                DevTestData t = _records.Variables.Find(a => a.Name == strs[j + 1]);
                                if (t == null)
                                {
                                    t = new DevTestData(strs[j + 1], v.Params[p].Value.ToString());
                                    _records.Variables.Add(t);
                                }
                                t.Value = v.Params[p].Value.ToString();
                                t.TestDate = strs[0];
                                p++;
                            }
                        }
                    }
                }
                // The result also drives GetState and the disconnect error below.
                bIsConnect = DBCommon.GetInstance().Init(_usrCfg.DBIP, _usrCfg.User1, _usrCfg.User2);
                mTestData.ModuleSN = sData.SN;
                DBTestSpec spec = DBCommon.GetInstance().GetTestSpecItem("TSDEV1000");
                Log.Info("测试设备初始化.." + "specItem:" + spec.id + "   dataSN:" + sData.SN);
                if (spec.id != 0)
                {
                    mTestData.TestID = DBCommon.GetInstance().GetNextTestID(sData.SN, spec.id);
                    Log.Info("测试设备初始化.." + "序列号:" + mTestData.ModuleSN + "   测试ID:" + mTestData.TestID.ToString());
                }

                // ERROR_INIT is raised, StateChanged fires, and then ERROR_INIT is cleared. The
                // disconnect error follows the connection result, and a good connection also
                // raises ERROR_INIT_CALIB.
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (int)ErrorDefine.ERROR_STATE.ERROR_INIT, true);
                if (StateChanged != null)
                {
                    StateChanged(this);
                }
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (int)ErrorDefine.ERROR_STATE.ERROR_INIT, false);
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (int)ErrorDefine.ERROR_STATE.ERROR_DISCONNECTED, !bIsConnect);
                if (bIsConnect)
                {
                    ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (int)ErrorDefine.ERROR_STATE.ERROR_INIT_CALIB, true);
                }
                while (true)
                {
                    Thread.Sleep(5000);
                    // Any TestError, bit 0x01 or 0x04 of ThermState, or any bit outside 0x18
                    // raises the function error; otherwise it is cleared. Example: 0x08 or 0x18 is
                    // clean, 0x02 raises it.
                    if (ThermCtrl != null)
                    {
                        bool bErrors = false;
                        if (ThermCtrl.TestError > 0)
                        {
                            bErrors = true;
                        }
                        else if ((ThermCtrl.ThermState & 0x04) > 0 || (ThermCtrl.ThermState & 0x01) > 0)
                        {
                            bErrors = true;
                        }
                        else if ((ThermCtrl.ThermState & ~0x18) > 0)
                        {
                            bErrors = true;
                        }
                        ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (int)ErrorDefine.ERROR_STATE.ERROR_FUNCTION, bErrors);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }

        /// <summary>
        /// Uploads filepath to the FTP directory destDir, then lists destDir. It succeeds only when
        /// an entry contains the file name without its extension. An empty path, a missing file or
        /// a failed upload returns Result false.
        /// </summary>
        private RespMsg UploadFile(string filepath, string destDir)
        {
            RespMsg msg = new RespMsg();
            try
            {
                if (string.IsNullOrWhiteSpace(filepath))
                {
                    msg.Info = "文件名字为空,请检查文件名";
                    return msg;
                }
                string fnWithoutPath = Path.GetFileNameWithoutExtension(filepath);
                FtpHelper ftpServerOperate = new FtpHelper();
                ftpServerOperate.FTPPath = "/UniSeries/";
                if (!File.Exists(filepath))
                {
                    msg.Info = "未找到文件" + filepath;
                    return msg;
                }
                if (!FtpHelper.FileUpLoad(filepath, destDir))
                {
                    msg.Info = $"文件{filepath}备份到FTP的{destDir}失败";
                    return msg;
                }
                // The match is by substring, so any listed name containing the base name counts.
                List<string> names = FtpHelper.GetFileList(destDir);
                foreach (var n in names)
                {
                    if (n.Contains(fnWithoutPath))
                    {
                        msg.Info = fnWithoutPath + "数据已经备份到云端";
                        msg.Result = true;
                        return msg;
                    }
                }
                msg.Info = fnWithoutPath + "数据备份结束后无法找到云备份";
            }
            catch (Exception ex)
            {
                msg.Info = ex.Message;
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return msg;
        }

        /// <summary>
        /// Takes the simple name before the first comma of the requested assembly, such as Foo from
        /// "Foo, Culture=neutral", and loads Foo.dll from the plugin folder if it exists. Null lets
        /// normal resolution fail.
        /// </summary>
        Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            string assemblyName = args.Name.Split(',')[0];
            string strAssemblyFile = mConfig.GetRootPath() + "/Plugins/PluginDeviceTester/" + assemblyName + ".dll";
            if (File.Exists(strAssemblyFile))
            {
                return Assembly.LoadFile(strAssemblyFile);
            }

            return null;
        }
        #region Get Step Functions
        /// <summary>
        /// Maps each bracketed step name to its handler. Init turns the same names into method
        /// items, and SetMtdValue dispatches on them. A new step needs an entry here with the
        /// stepFunc signature.
        /// </summary>
        private void stepInit()
        {
            _stepFuncs = new Dictionary<string, stepFunc>();
            _stepFuncs["[测试仪器状态]"] = new stepFunc(doTestDevice);
            _stepFuncs["[弹框提醒]"] = new stepFunc(doShowDiag);
            _stepFuncs["[输入信息]"] = new stepFunc(doInputText);
            _stepFuncs["[获取数据]"] = new stepFunc(doGetData);
            _stepFuncs["[测试数据]"] = new stepFunc(doTestData);
            _stepFuncs["[测试参数稳定性]"] = new stepFunc(doTestParam);
            _stepFuncs["[测试记录]"] = new stepFunc(doTestRecord);
            _stepFuncs["[等待就绪]"] = new stepFunc(doWaitReady);
            _stepFuncs["[发送指令]"] = new stepFunc(doSendCmd);
            _stepFuncs["[公式计算]"] = new stepFunc(doFormula);
            _stepFuncs["[修改方法]"] = new stepFunc(doChangeMtd);

            //--------------------------------------------
            // 色谱处理
            //--------------------------------------------
            _stepFuncs["[对比数值]"] = new stepFunc(doCompValue);
            _stepFuncs["[修正图谱]"] = new stepFunc(doSetChroma);
            _stepFuncs["[修正默认积分表]"] = new stepFunc(doSetDefCalibTable);
            _stepFuncs["[保存图谱]"] = new stepFunc(doSaveChroma);
            _stepFuncs["[检查图谱标定]"] = new stepFunc(doCheckChromaCalib);
            _stepFuncs["[检查图谱结果]"] = new stepFunc(doCheckChromaRes);
            _stepFuncs["[获取图谱信息]"] = new stepFunc(doGetChromaData);
            _stepFuncs["[获取标定信息]"] = new stepFunc(doGetCalibData);
            _stepFuncs["[设置标定信息]"] = new stepFunc(doSetCalibData);
            _stepFuncs["[获取信号数据]"] = new stepFunc(doGetSignalData);
            _stepFuncs["[应用校正表]"] = new stepFunc(doReCalibData);

            //--------------------------------------------
            // 基线处理
            //--------------------------------------------
            _stepFuncs["[检查基线噪声]"] = new stepFunc(doCheckNoise);
            _stepFuncs["[检查基线漂移]"] = new stepFunc(doCheckDrift);
            _stepFuncs["[检查检出限]"] = new stepFunc(doCheckLimit);
            _stepFuncs["[检查重复性]"] = new stepFunc(doCheckRSD);
            _stepFuncs["[检查EPC占空比]"] = new stepFunc(doCheckSEPCDC);

            _stepFuncs["[保存变量]"] = new stepFunc(doSaveVarToDB);
            _stepFuncs["[保存记录]"] = new stepFunc(doSaveRecord);
            _stepFuncs["[拷贝数据]"] = new stepFunc(doCopyData);
            _stepFuncs["[文件处理]"] = new stepFunc(doDealFile);
            _stepFuncs["[文件上传]"] = new stepFunc(doUploadFile);
            _stepFuncs["[串口打开]"] = new stepFunc(doSerialPortOpen);
            _stepFuncs["[串口发送]"] = new stepFunc(doSerialPortWriteLine);
            _stepFuncs["[串口读取]"] = new stepFunc(doSerialPortReadLine);
            _stepFuncs["[串口关闭]"] = new stepFunc(doSerialPortClose);
            _stepFuncs["[串口数据对比]"] = new stepFunc(doSerialPortCompare);
            _stepFuncs["[DO跑马灯]"] = new stepFunc(doTCPDO);
        }
        /// <summary>
        /// Replaces each bracketed name containing SN_ with the serial stored in _status.SNs for
        /// the rest of the name; other bracketed text stays. Example: "Data/[SN_A]/run" with A
        /// mapped to S1 gives "Data/S1/run". An unknown module name throws, and the original p is
        /// returned.
        /// </summary>
        private string ParseSNFromParam(string p)
        {
            try
            {
                string pattern = @"\[.*?\]";
                string input = p;
                Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
                MatchCollection mc = r.Matches(input);
                foreach (var m in mc)
                {
                    string name = m.ToString().Trim(new char[] { '[', ']' });
                    if (name.Contains("SN_"))
                    {
                        string mName = name.Replace("SN_", "");
                        string sn = _status.SNs[mName];
                        input = input.Replace("[" + name + "]", sn);
                    }
                    Log.Info($"{_sysCfg.Name} change path from {p} to {input}");
                }
                return input;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return p;
        }
        #endregion
        #region doStep function
        //-----------------------------------------
        // 查看整机是否都能连接
        //-----------------------------------------
        private bool doTestDevice(MtdValue mtd, string cmd, string param, string param2)
        {
            // Only SEPC, P60040 and F6800 modules are checked, each of them. A module that is not
            // ready fails the step, with its state in Context.
            foreach (var m in this.SysCtrl.Modules)
            {
                uint nErrorId = 0;
                if (m is SEPC)
                {
                    nErrorId = (m as SEPC).SysCfg.ModuleId;
                }
                else if (m is P60040)
                {
                    nErrorId = (m as P60040).SysCfg.ModuleId;
                }
                else if (m is F6800)
                {
                    nErrorId = (m as F6800).SysCfg.ModuleId;
                }
                // Modules of other types keep id 0 and are not checked.
                if (nErrorId > 0)
                {
                    if (m.GetState() == ModuleState.Ready)
                    {
                        continue;
                    }
                    Notify_MesgChanged(m.GetName() + "状态为:" + m.GetState().ToString());
                    mtd.Context = m.GetName() + "状态为:" + m.GetState().ToString();
                    return false;
                }
            }
            // After the modules, the database is connected with the user credentials. A failure
            // fails the step, with the reason in Context.
            if (!DBCommon.GetInstance().Init(_usrCfg.DBIP, _usrCfg.User1, _usrCfg.User2))
            {
                Notify_MesgChanged("数据库尚未连接!!!!");
                mtd.Context = "数据库尚未连接!!!!";
                return false;
            }
            Notify_MesgChanged("设备检查完成");
            return true;
        }
        private bool doTestParam(MtdValue mtd, string cmd, string param, string param2)
        {
            // param is "name;name;…" and param2 is "time;interval;percent,…". For time seconds,
            // every interval seconds, each named value is read through the system; a value no
            // module serves fails the step. Each value's largest deviation from its average, in
            // percent of the average, fails the step when above the percent at the same index.
            // Fewer than three fields, or no read in time, throws, which SetMtdValue turns into false.
            string[] valueNames = param.Split(';');
            string[] param2s = param2.Split(';');
            int nTime = AConvert.ToInt32(param2s[0]);
            int nInterval = AConvert.ToInt32(param2s[1]);

            string[] percentages = param2s[2].Split(',');
            double[] averages = new double[valueNames.Length];
            double[] percents = new double[valueNames.Length];
            List<double>[] values = valueNames.Select(a => new List<double>()).ToArray();
            for (int i = 0; i < nTime; i++)
            {
                Thread.Sleep(1000);
                // Samples are taken only on seconds that are multiples of nInterval. Example: time
                // 10 and interval 3 sample at seconds 3, 6 and 9.
                if ((i + 1) % nInterval != 0)
                {
                    continue;
                }
                for (int j = 0; j < valueNames.Length; j++)
                {
                    DataStruct ret = this.SysCtrl.GetData(valueNames[j]);
                    if (ret == null)
                    {
                        mtd.Context = valueNames[j] + "无此数据";
                        return false;
                    }
                    values[j].Add(ret.Value);
                }
            }
            for (int j = 0; j < valueNames.Length; j++)
            {
                averages[j] = values[j].Average();
                // Example: samples 9, 10, 11 give average 10 and largest deviation 1, so 10
                // percent.
                percents[j] = values[j].Max(a => Math.Abs(a - averages[j])) / Math.Abs(averages[j]) * 100;
                if (percents[j] > AConvert.ToDouble(percentages[j]))
                {
                    mtd.Context = valueNames[j] + "波动" + percents[j].ToString("0.00") + "%,超过" + percentages[j] + "%";
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Blocks on a message box showing param and always succeeds.
        /// </summary>
        private bool doShowDiag(MtdValue mtd, string cmd, string param, string param2)
        {
            mMessageBox.ShowInfo(param + " 点击确定继续");
            return true;
        }
        /// <summary>
        /// param names the method file, and param2 is "step,time,index,source". The first step with
        /// that name whose time matches to two decimals gets parameter index set to the source's
        /// value rounded to one decimal, and the file is saved. An unknown method or fewer than
        /// four fields fail; no matching step still passes.
        /// </summary>
        private bool doChangeMtd(MtdValue mtdItem, string cmd, string param, string param2)
        {
            MtdValues mtds = MtdInterface.GetInstance().LoadFromName(param);
            if (mtds == null)
            {
                return false;
            }
            string[] strs = param2.Split(',');
            if (strs.Length < 4)
            {
                return false;
            }
            double time = AConvert.ToDouble(strs[1]);
            int pNum = AConvert.ToInt32(strs[2]);
            // Example: a source of 0.04 rounds to 0.0, which becomes false for a bool parameter
            // and 0.0 otherwise.
            double pValue = Math.Round(AConvert.ToDouble(GetDataFromName(strs[3])), 1);

            foreach (var m in mtds.List)
            {
                if (m.Name == strs[0] && Math.Round(m.Time - time, 2) == 0)
                {
                    string mtdFile = mConfig.GetRootPath() + "/" + mtds.Path;
                    if (m.Params[pNum].Value is bool)
                    {
                        m.Params[pNum].Value = Convert.ToBoolean(pValue);
                    }
                    else
                    {
                        m.Params[pNum].Value = pValue;
                    }
                    MtdInterface.GetInstance().Save(mtdFile, mtds);
                    return true;
                }
            }
            return true;
        }
        //------------------------------------------------
        // 修改默认积分表
        //------------------------------------------------
        private bool doSetDefCalibTable(MtdValue mtd, string cmd, string param, string param2)
        {
            // param is a channel index into the calibration Info.xml, and param2 is
            // "peak,field,formula". The formula's value is written into the matching peak's
            // height, area, time or concentration, chosen by which key the field contains. A field
            // with no key leaves the peak unchanged, but the file is still written. An unknown
            // peak returns false.
            string[] strs = param2.Split(',');
            if (strs.Length < 3)
            {
                return false;
            }
            int index = AConvert.ToInt32(param);
            string peakName = strs[0];
            string paramName = strs[1];
            string formula = strs[2];
            // The table file is the channel's IntegCalibs, or the channel name plus _Peaks.xml
            // when empty.
            ChannelInfo currCh = (mConfig.XmlRead(mConfig.GetRootPath() + SysParams.DataCalibPath + "/Info.xml", typeof(DataInfo)) as DataInfo).List[index];
            string peakFile = currCh.IntegCalibs;
            if (string.IsNullOrEmpty(peakFile))
            {
                peakFile = currCh.Name + "_Peaks.xml";
            }
            //--------------------------
            // Get Reference Peak
            //--------------------------
            IntegCalibs calibTable = null;
            if (!string.IsNullOrEmpty(peakFile))
            {
                calibTable = mConfig.XmlRead(mConfig.GetRootPath() + SysParams.DataCalibPath + "/" + peakFile, typeof(IntegCalibs)) as IntegCalibs;
            }
            if (calibTable == null)
            {
                return false;
            }
            foreach (var p in calibTable.List)
            {
                if (p.name == peakName)
                {
                    double pValue = AConvert.ToDouble(GetDataFromFormula(formula));
                    if (paramName.Contains(PelteTor.DevTestData.PeakHeight))
                    {
                        p.height = pValue;
                    }
                    else if (paramName.Contains(PelteTor.DevTestData.PeakArea))
                    {
                        p.area = pValue;
                    }
                    else if (paramName.Contains(PelteTor.DevTestData.PeakTime))
                    {
                        p.apexTime = pValue;
                    }
                    else if (paramName.Contains(PelteTor.DevTestData.PeakConcentration))
                    {
                        p.rawCon = pValue;
                    }
                    if (!mConfig.XmlWrite(mConfig.GetRootPath() + SysParams.DataCalibPath + "/" + peakFile, calibTable))
                    {
                        Notify_MesgChanged("修改默认数据积分表更新失败");
                        mtd.Context = "修改默认数据积分表更新失败";
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }
        //-------------------------------------------
        // 修改图谱
        //-------------------------------------------
        private bool doSetChroma(MtdValue mtd, string cmd, string param, string param2)
        {
            //------------------------------
            // 获取关联图谱
            //------------------------------
            string[] peaks = param.Split(',');
            // param is "dataDir,peak|rsd,...", split on semicolons instead if any appear. The
            // first field is the run folder under Data; the rest are optional peak names, each
            // with an optional RSD limit.
            if (param.Contains(";"))
            {
                peaks = param.Split(';');
            }
            string dir1 = peaks[0].Replace("Data/", "");
            List<string> refPeakNames = new List<string>();
            List<double> refRSDs = new List<double>();
            //--------------------------
            // 获取参考图谱
            //--------------------------
            string[] dir2s = param2.Split(',');
            // param2 is "refDir,channel,minHeight,rsdLimit,rtLimit,count". refDir is a reference
            // folder whose peaks define the expected list, and the other fields set the channel
            // index, the smallest height kept, the default RSD and retention-time limits, and how
            // many of the newest runs to use, where 0 means 6.
            if (dir2s.Length < 2)
            {
                return false;
            }
            //-------------------------------
            // 获取CH通道的积分表
            //-------------------------------
            DataInfo currInfo = mConfig.XmlRead(mConfig.GetRootPath() + SysParams.DataCalibPath + "/Info.xml", typeof(DataInfo)) as DataInfo;
            dir2s[0] = dir2s[0].Replace("Data/", "");
            DataInfo refInfo = mConfig.XmlRead(mConfig.GetRootPath() + "/Data/" + dir2s[0] + "/Info.xml", typeof(DataInfo)) as DataInfo;
            int CHIndex = AConvert.ToInt32(dir2s[1]);
            double minH = AConvert.ToDouble(dir2s[2]);
            double rsdLimit = AConvert.ToDouble(dir2s[3]);
            double rtLimit = AConvert.ToDouble(dir2s[4]);
            if (peaks.Length > 1)
            {
                for (int i = 1; i < peaks.Length; i++)
                {
                    string[] strs = peaks[i].Split('|');
                    refPeakNames.Add(strs[0]);
                    // A peak listed without a |limit gets the default RSD limit.
                    if (strs.Length < 2)
                    {
                        refRSDs.Add(rsdLimit);
                    }
                    else
                    {
                        refRSDs.Add(AConvert.ToDouble(strs[1]));
                    }
                }
            }
            int refCount = AConvert.ToInt32(dir2s[5]);
            if (refCount == 0)
            {
                refCount = 6;
            }
            //------------------------------
            // 获取当前通道积分表
            //------------------------------
            ChannelInfo currCh = currInfo.List[CHIndex];
            string curHeaderfile = currCh.IntegCalibs;
            if (string.IsNullOrEmpty(curHeaderfile))
            {
                curHeaderfile = currCh.Name + "_Peaks.xml";
            }
            IntegCalibs curIntegCalib = null;
            if (!string.IsNullOrEmpty(curHeaderfile))
            {
                curIntegCalib = mConfig.XmlRead(mConfig.GetRootPath() + SysParams.DataCalibPath + "/" + curHeaderfile, typeof(IntegCalibs)) as IntegCalibs;
            }
            //--------------------------
            // Get Reference Peak
            //--------------------------
            ChannelInfo refCh = refInfo.List[CHIndex];
            // The reference uses the channel's Peaks file and the current table uses its
            // IntegCalibs file, each defaulting to the channel name plus _Peaks.xml.
            string refHeaderfile = refCh.Peaks;
            if (string.IsNullOrEmpty(refHeaderfile))
            {
                refHeaderfile = refCh.Name + "_Peaks.xml";
            }
            IntegResult refPeak = null;
            if (!string.IsNullOrEmpty(refHeaderfile))
            {
                refPeak = mConfig.XmlRead(mConfig.GetRootPath() + "/Data/" + dir2s[0] + "/" + refHeaderfile, typeof(IntegResult)) as IntegResult;
            }
            // Peaks below minH are dropped from the reference here, and from each run below, so
            // peak counts compare only the larger peaks.
            for (int j = refPeak.List.Count - 1; j >= 0; j--)
            {
                if (refPeak.List[j].height < minH)
                {
                    refPeak.List.RemoveAt(j);
                }
            }

            //--------------------------
            // Get Data List
            //--------------------------
            List<string> dirs = Directory.GetDirectories(mConfig.GetRootPath() + "/Data/" + dir1).ToList();
            // Run folders are sorted by name and read from the newest back to the oldest, never
            // index 0. Example: 10 folders with refCount 6 read indexes 9 down to 4. Folders
            // without the .data extension in that range are skipped without widening it.
            dirs.Sort();
            List<IntegResult> dirDatas = new List<IntegResult>();
            int n = dirs.Count - refCount;
            for (int i = dirs.Count - 1; i >= 1 && i >= n; i--) //遍历每个文件夹
            {
                if (Path.GetExtension(dirs[i]) == ".data")
                {
                    string peakFile = currCh.Peaks;
                    if (string.IsNullOrEmpty(peakFile))
                    {
                        peakFile = currCh.Name + "_Peaks.xml";
                    }
                    IntegResult peakRets = mConfig.XmlRead(dirs[i] + "/" + peakFile, typeof(IntegResult)) as IntegResult;
                    if (peakRets == null)
                    {
                        // An unreadable peak file lowers n, so one older folder is read in its
                        // place.
                        n--;
                        continue;
                    }
                    dirDatas.Add(peakRets);
                }
            }
            foreach (var d in dirDatas)
            {
                for (int i = d.List.Count - 1; i >= 0; i--)
                {
                    if (d.List[i].height < minH)
                    {
                        d.List.RemoveAt(i);
                    }
                }
            }
            //--------------------------
            // 检查数据峰数量是否一致
            //--------------------------
            for (int i = 0; i < dirDatas.Count; i++)
            {
                // Every kept run must have exactly the reference's peak count, because peaks are
                // then matched by position, not by name. The count i+1 in the message starts from
                // the newest run.
                if (dirDatas[i].List.Count != refPeak.List.Count)
                {
                    string mesg = string.Format("{0}下的倒数第{1}个数据峰数不对，标准为{2}，该数据只有{3}", dir1, i + 1, refPeak.List.Count, dirDatas[i].List.Count);
                    Notify_MesgChanged(mesg);
                    mtd.Context = mesg;
                    return false;
                }
            }
            //--------------------------
            // 计算RSD和平均时间
            //--------------------------
            List<int> calcPeakIndexs = new List<int>();
            // Peaks without a formula and above minH qualify. When peak names were listed, only
            // those names qualify.
            for (int i = 0; i < refPeak.List.Count; i++)
            {
                if (string.IsNullOrEmpty(refPeak.List[i].formula) && refPeak.List[i].height > minH)
                {
                    if (refPeakNames.Count <= 0 || refPeakNames.FindIndex(a => a == refPeak.List[i].name) >= 0)
                    {
                        calcPeakIndexs.Add(i);
                    }
                }
            }
            // For each qualifying peak, the RSD of its area across runs must not exceed its limit.
            // The mean area goes into the current table's entry of the same name.
            for (int i = 0; i < calcPeakIndexs.Count; i++)
            {
                List<double> rData = new List<double>();
                double sum = 0;
                foreach (var d in dirDatas)
                {
                    rData.Add(d.List[calcPeakIndexs[i]].area);
                    sum += d.List[calcPeakIndexs[i]].area;
                }
                double rsd = GetRSD(rData);
                double limitRsd = rsdLimit;
                // Per-peak limits are matched by the listed peak's name.
                int rsdIndex = refPeakNames.FindIndex(a => a == refPeak.List[calcPeakIndexs[i]].name);
                if (rsdIndex >= 0)
                {
                    limitRsd = refRSDs[rsdIndex];
                }
                if (rsd > limitRsd)
                {
                    string mesg = string.Format("{0}目录下数据的{1}的RSD值为{2:0.00}%,大于阈值{3:0.00}%,验证失败", dir1, refPeak.List[calcPeakIndexs[i]].name, rsd, limitRsd);
                    Notify_MesgChanged(mesg);
                    mtd.Context = mesg;
                    return false;
                }
                //--------------------------
                // 更新积分表的峰面积
                //--------------------------
                int keyIndex = curIntegCalib.List.FindIndex(a => a.name == refPeak.List[calcPeakIndexs[i]].name);
                if (keyIndex >= 0)
                {
                    curIntegCalib.List[keyIndex].area = sum / rData.Count;
                }
            }

            // Retention times must spread no more than rtLimit, max minus min, and the midpoint of
            // the extremes is written. Example: 2.10 and 2.16 give spread 0.06 and midpoint 2.13.
            for (int i = 0; i < calcPeakIndexs.Count; i++)
            {
                double maxRT = double.MinValue;
                double minRT = double.MaxValue;
                foreach (var d in dirDatas)
                {
                    if (d.List[calcPeakIndexs[i]].apexTime > maxRT)
                    {
                        maxRT = d.List[calcPeakIndexs[i]].apexTime;
                    }
                    if (d.List[calcPeakIndexs[i]].apexTime < minRT)
                    {
                        minRT = d.List[calcPeakIndexs[i]].apexTime;
                    }
                }
                double dev = maxRT - minRT;
                if (dev > rtLimit)
                {
                    string mesg = string.Format("{0}目录下数据的{1}的RT偏差为{2:0.00}min大于阈值{3:0.00}min验证失败", dir1, refPeak.List[calcPeakIndexs[i]].name, dev, rtLimit);
                    Notify_MesgChanged(mesg);
                    mtd.Context = mesg;
                    return false;
                }
                //--------------------------
                // 更新积分表的保留时间
                //--------------------------
                int keyIndex = curIntegCalib.List.FindIndex(a => a.name == refPeak.List[calcPeakIndexs[i]].name);
                if (keyIndex >= 0)
                {
                    curIntegCalib.List[keyIndex].apexTime = (maxRT + minRT) / 2.0f;
                }
            }
            // Heights get the midpoint of their extremes, with no limit check. The table file is
            // written only after every RSD and retention check has passed, so a failed check
            // leaves it untouched.
            for (int i = 0; i < calcPeakIndexs.Count; i++)
            {
                double maxH = double.MinValue;
                double minH2 = double.MaxValue;
                foreach (var d in dirDatas)
                {
                    if (d.List[calcPeakIndexs[i]].height > maxH)
                    {
                        maxH = d.List[calcPeakIndexs[i]].height;
                    }
                    if (d.List[calcPeakIndexs[i]].height < minH2)
                    {
                        minH2 = d.List[calcPeakIndexs[i]].height;
                    }
                }

                int keyIndex = curIntegCalib.List.FindIndex(a => a.name == refPeak.List[calcPeakIndexs[i]].name);
                if (keyIndex >= 0)
                {
                    curIntegCalib.List[keyIndex].height = (maxH + minH2) / 2.0f;
                }
            }
            //---------------------------
            // 更新默认积分表
            //---------------------------
            if (!mConfig.XmlWrite(mConfig.GetRootPath() + SysParams.DataCalibPath + "/" + curHeaderfile, curIntegCalib))
            {
                Notify_MesgChanged(dir2s[0] + "的标定配置更新失败");
                mtd.Context = dir2s[0] + "的标定配置更新失败";
                return false;
            }
            //---------------------------
            // 刷新校正图谱
            //---------------------------
            for (int i = dirs.Count - 1; i >= 0; i--)
            {
                // Every .data folder, not only the sampled ones, gets a command with the
                // calibration path and its own path, with a three-second pause after each. Finally
                // a command with the newest folder's path, minus .data, is sent.
                if (Path.GetExtension(dirs[i]) == ".data")
                {
                    string mesg = string.Format("INssRD {0}{1},{2}", mConfig.GetRootPath(), SysParams.DataCalibPath, dirs[i]);
                    _prochroma.SendData(mesg, 2000);
                    Thread.Sleep(3000);
                }
            }
            _prochroma.SendData("CMssDP " + dirs[dirs.Count - 1].Replace(".data", ""), 2000);
            return true;
        }

        private bool doSaveChroma(MtdValue mtd, string cmd, string param, string param2)
        {
            if (_prochroma == null)
            {
                return false;
            }
            string[] strs = param2.Split(',');
            if (strs.Length < 2)
            {
                return false;
            }
            // param2 holds, in order: calibration flag, mode flag, channel, save path,
            // concentration, unit, suffix, target volume and vial position. param lists
            // semicolon-separated data folders.
            bool calibFlag = AConvert.ToBoolean(AConvert.ToInt32(strs[0]));
            int CH = AConvert.ToInt32(strs[2]);
            int modalFlag = AConvert.ToInt32(strs[1]);
            string savePath = mConfig.GetRootPath() + "/" + ParseSNFromParam(strs[3]);
            int concentration = AConvert.ToInt32(strs[4]);
            int concUnit = AConvert.ToInt32(strs[5]);
            int suffix = AConvert.ToInt32(strs[6]);
            int targetVolume = AConvert.ToInt32(strs[7]);
            int vialPos = AConvert.ToInt32(strs[8]);
            // The save path's directory is created before any command is sent.
            if (!Directory.Exists(Path.GetDirectoryName(savePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(savePath));
            }

            string[] dirs = param.Split(';');
            for (int i = 0; i < dirs.Length; i++)
            {
                dirs[i] = dirs[i].Replace("Data/", "");
                List<string> runDirs = Directory.GetDirectories(mConfig.GetRootPath() + "/Data/" + ParseSNFromParam(dirs[i])).ToList();
                runDirs.Sort();
                // A folder with no runs fails the step, after the commands for earlier folders
                // were already sent.
                if (runDirs.Count < 1)
                {
                    return false;
                }
                // Without calibration, each folder's newest run is sent in two commands. With
                // calibration, one command per folder names the folder itself, and ",1" is
                // appended from the second folder on.
                if (!calibFlag)
                {
                    {
                        string mesg = "CMssPA " + runDirs[runDirs.Count - 1];
                        _prochroma.SendData(mesg, 1000);
                    }
                    {
                        string mesg = string.Format("CMssSP R,{0},{1},{2},{3},{4},{5}", CH, concentration, concUnit, suffix, targetVolume, vialPos);
                        _prochroma.SendData(mesg, 1000);
                    }
                }
                else
                {
                    string mesg = string.Format("CMssSP M,{0},{1},{2},{3},{4},{5},{6},{7},{8}", CH, 1, modalFlag, ParseSNFromParam(dirs[i]), concentration, concUnit, suffix, targetVolume, vialPos);
                    if (i > 0)
                    {
                        mesg += ",1";
                    }
                    _prochroma.SendData(mesg, 1000);
                }
            }
            // A final command sends the channel and the save path, in the form chosen by the
            // calibration flag.
            string cmd2 = "";
            if (!calibFlag)
            {
                cmd2 = string.Format("CMssSP S,{0},{1}", CH, savePath);
            }
            else
            {
                cmd2 = string.Format("CMssSP A,{0},{1}", CH, savePath);
            }
            _prochroma.SendData(cmd2, 1000);
            return true;
        }

        /// <summary>
        /// param is a data folder, and param2 is "channel,peak,field,min,max,record,index". Each
        /// calibration entry named peak has the chosen field saved into the record slot and checked
        /// against min and max inclusive. The first value out of range fails with a message. A
        /// field matching no key uses 0.
        /// </summary>
        private bool doCheckChromaCalib(MtdValue mtd, string cmd, string param, string param2)
        {
            string[] strs = param2.Split(',');
            if (strs.Length < 2)
            {
                return false;
            }
            param = param.Replace("Data/", "");
            DataInfo refInfo = mConfig.XmlRead(mConfig.GetRootPath() + "/Data/" + param + "/Info.xml", typeof(DataInfo)) as DataInfo;
            int CH = AConvert.ToInt32(strs[0]);
            string peakName = strs[1];
            string compName = strs[2];
            double limitMin = AConvert.ToDouble(strs[3]);
            double limitMax = AConvert.ToDouble(strs[4]);
            int recIndex = AConvert.ToInt32(strs[6]);
            ChannelInfo integInfo = refInfo.List[CH];
            string refHeaderfile = integInfo.IntegCalibs;
            if (string.IsNullOrEmpty(refHeaderfile))
            {
                refHeaderfile = integInfo.Name + "_Calibs.xml";
            }
            IntegCalibs integCalibs = null;
            if (!string.IsNullOrEmpty(refHeaderfile))
            {
                integCalibs = mConfig.XmlRead(mConfig.GetRootPath() + "/Data/" + param + "/" + refHeaderfile, typeof(IntegCalibs)) as IntegCalibs;
            }
            foreach (var iCalib in integCalibs.List)
            {
                double val = 0;
                if (peakName != iCalib.name)
                {
                    continue;
                }
                if (compName.Contains(PelteTor.DevTestData.PeakHeight))
                {
                    val = iCalib.height;
                }
                else if (compName.Contains(PelteTor.DevTestData.PeakArea))
                {
                    val = iCalib.area;
                }
                else if (compName.Contains(PelteTor.DevTestData.PeakTime))
                {
                    val = iCalib.apexTime;
                }
                // The value is saved to the record before the range check, so values out of range
                // are recorded too.
                SaveRecordToXml(strs[5], recIndex, "", val);
                if (val < limitMin || val > limitMax)
                {
                    string mesg = string.Format("{0}中的{1}的{2}为{3}，不在{4}-{5}范围内", param, peakName, compName, val, limitMin, limitMax);
                    Notify_MesgChanged(mesg);
                    mtd.Context = mesg;
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Looks through the newest three folders, never index 0, for the first run containing the
        /// peak. It reads the chosen field, sets valName's limits, and marks the variable Passed or
        /// Fail against them. Runs without the peak are passed over, and if none has it the step
        /// passes. A missing channel or peak file fails.
        /// </summary>
        private bool doCheckChromaRes(MtdValue mtd, string cmd, string param, string param2)
        {
            string[] strs = param2.Split(',');
            if (strs.Length < 2)
            {
                return false;
            }
            int CH = AConvert.ToInt32(strs[0]);
            string peakName = strs[1];
            string compName = strs[2];
            double limitMin = AConvert.ToDouble(strs[3]);
            double limitMax = AConvert.ToDouble(strs[4]);
            string valName = strs[5];
            param = param.Replace("Data/", "");
            List<string> dirs = Directory.GetDirectories(mConfig.GetRootPath() + "/Data/" + param).ToList();
            dirs.Sort();
            // Example: 5 folders give n = 2, so indexes 4, 3 and 2 are read.
            int n = dirs.Count - 3;
            for (int i = dirs.Count - 1; i >= 1 && i >= n; i--) //遍历每个文件夹
            {
                if (Path.GetExtension(dirs[i]) == ".data")
                {
                    DataInfo refInfo = mConfig.XmlRead(dirs[i] + "/Info.xml", typeof(DataInfo)) as DataInfo;
                    if (refInfo.List.Count <= CH)
                    {
                        return false;
                    }
                    string refHeaderfile = refInfo.List[CH].Peaks;
                    if (string.IsNullOrEmpty(refHeaderfile))
                    {
                        refHeaderfile = refInfo.List[CH].Name + "_Peaks.xml";
                    }
                    IntegResult peakRets = mConfig.XmlRead(dirs[i] + "/" + refHeaderfile, typeof(IntegResult)) as IntegResult;
                    if (peakRets == null)
                    {
                        return false;
                    }
                    foreach (var p in peakRets.List)
                    {
                        if (p.name == peakName)
                        {
                            double val = 0;
                            if (compName.Contains(PelteTor.DevTestData.PeakHeight))
                            {
                                val = p.height;
                            }
                            else if (compName.Contains(PelteTor.DevTestData.PeakArea))
                            {
                                val = p.area;
                            }
                            else if (compName.Contains(PelteTor.DevTestData.PeakTime))
                            {
                                val = p.apexTime;
                            }
                            else if (compName.Contains(PelteTor.DevTestData.PeakConcentration))
                            {
                                val = p.rawCon;
                            }
                            DevTestData data = _records.Variables.Find(a => a.Name == valName);
                            if (data == null)
                            {
                                data = new DevTestData(valName, val.ToString("0.00"));
                                _records.Variables.Add(data);
                            }
                            data.MaxValue = limitMax;
                            data.MinValue = limitMin;
                            if (val < limitMin || val > limitMax)
                            {
                                SetVarValue(valName, null, DevTestState.Fail);
                                string mesg = string.Format("{0}中的{1}的{2}为{3}，不在{4}-{5}范围内", param, peakName, compName, val, limitMin, limitMax);
                                Notify_MesgChanged(mesg);
                                mtd.Context = mesg;
                                return false;
                            }
                            else
                            {
                                SetVarValue(valName, null, DevTestState.Passed);
                            }
                            return true;
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// param2 is "index,channel,peak,field,variable". The index picks a sorted run folder,
        /// counting from the end when negative. The named peak's chosen field is stored with three
        /// decimals and Normal state. A non-.data folder or an absent peak passes without storing.
        /// </summary>
        private bool doGetChromaData(MtdValue mtd, string cmd, string param, string param2)
        {
            string[] strs = param2.Split(',');
            if (strs.Length < 2)
            {
                return false;
            }
            int dirIndex = AConvert.ToInt32(strs[0]);
            int CH = AConvert.ToInt32(strs[1]);
            string peakName = strs[2];
            string compName = strs[3];
            string valName = strs[4];
            param = param.Replace("Data/", "");
            List<string> dirs = Directory.GetDirectories(mConfig.GetRootPath() + "/Data/" + param).ToList();
            dirs.Sort();
            if (dirs.Count <= dirIndex)
            {
                return false;
            }
            // Example: 5 folders and index -2 give folder 3; -1 is the newest.
            if (dirIndex < 0)
            {
                dirIndex = dirs.Count + dirIndex;
            }
            if (dirIndex < 0)
            {
                return false;
            }
            if (Path.GetExtension(dirs[dirIndex]) == ".data") //比较扩展名  
            {
                DataInfo refInfo = mConfig.XmlRead(dirs[dirIndex] + "/Info.xml", typeof(DataInfo)) as DataInfo;
                if (refInfo.List.Count <= CH)
                {
                    return false;
                }
                string refHeaderfile = refInfo.List[CH].Peaks;
                if (string.IsNullOrEmpty(refHeaderfile))
                {
                    refHeaderfile = refInfo.List[CH].Name + "_Peaks.xml";
                }
                IntegResult peakRets = mConfig.XmlRead(dirs[dirIndex] + "/" + refHeaderfile, typeof(IntegResult)) as IntegResult;
                if (peakRets == null)
                {
                    return false;
                }
                foreach (var p in peakRets.List)
                {
                    if (p.name == peakName)
                    {
                        double val = 0;
                        if (compName.Contains(PelteTor.DevTestData.PeakHeight))
                        {
                            val = p.height;
                        }
                        else if (compName.Contains(PelteTor.DevTestData.PeakArea))
                        {
                            val = p.area;
                        }
                        else if (compName.Contains(PelteTor.DevTestData.PeakTime))
                        {
                            val = p.apexTime;
                        }
                        else if (compName.Contains(PelteTor.DevTestData.PeakConcentration))
                        {
                            val = p.rawCon;
                        }
                        SetVarValue(valName, val.ToString("0.000"), DevTestState.Normal);
                        return true;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Same folder selection as doGetChromaData, but reads the run's calibration table,
        /// defaulting to channel name plus _Calibs.xml. It can also return the R2 of the curve
        /// named after the peak. Four decimals are stored.
        /// </summary>
        private bool doGetCalibData(MtdValue mtd, string cmd, string param, string param2)
        {
            string[] strs = param2.Split(',');
            if (strs.Length < 2)
            {
                return false;
            }
            int dirIndex = AConvert.ToInt32(strs[0]);
            int CH = AConvert.ToInt32(strs[1]);
            string peakName = strs[2];
            string compName = strs[3];
            string valName = strs[4];
            param = param.Replace("Data/", "");
            List<string> dirs = Directory.GetDirectories(mConfig.GetRootPath() + "/Data/" + param).ToList();
            dirs.Sort();
            if (dirs.Count <= dirIndex)
            {
                return false;
            }
            if (dirIndex < 0)
            {
                dirIndex = dirs.Count + dirIndex;
            }
            if (dirIndex < 0)
            {
                return false;
            }
            if (Path.GetExtension(dirs[dirIndex]) == ".data") //比较扩展名  
            {
                DataInfo refInfo = mConfig.XmlRead(dirs[dirIndex] + "/Info.xml", typeof(DataInfo)) as DataInfo;
                if (refInfo.List.Count <= CH)
                {
                    return false;
                }
                // The file name comes from IntegCalibs, so R2 can be looked up in the table's
                // Curve list.
                string refHeaderfile = refInfo.List[CH].IntegCalibs;
                if (string.IsNullOrEmpty(refHeaderfile))
                {
                    refHeaderfile = refInfo.List[CH].Name + "_Calibs.xml";
                }
                IntegCalibs peakRets = mConfig.XmlRead(dirs[dirIndex] + "/" + refHeaderfile, typeof(IntegCalibs)) as IntegCalibs;
                if (peakRets == null)
                {
                    return false;
                }
                foreach (var p in peakRets.List)
                {
                    if (p.name == peakName)
                    {
                        double val = 0;
                        if (compName.Contains(PelteTor.DevTestData.PeakHeight))
                        {
                            val = p.height;
                        }
                        else if (compName.Contains(PelteTor.DevTestData.PeakArea))
                        {
                            val = p.area;
                        }
                        else if (compName.Contains(PelteTor.DevTestData.PeakTime))
                        {
                            val = p.apexTime;
                        }
                        else if (compName.Contains(PelteTor.DevTestData.PeakConcentration))
                        {
                            val = p.rawCon;
                        }
                        else if (compName.Contains(PelteTor.DevTestData.PeakR2))
                        {
                            val = peakRets.Curve.Find(c => c.Name == peakName).R2;
                        }
                        SetVarValue(valName, val.ToString("0.0000"), DevTestState.Normal);
                        return true;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Same folder selection as doGetChromaData. It writes into the named peak's chosen field
        /// in that run's calibration table and saves the file only when the peak is found.
        /// </summary>
        private bool doSetCalibData(MtdValue mtd, string cmd, string param, string param2)
        {
            string[] strs = param2.Split(',');
            if (strs.Length < 2)
            {
                return false;
            }
            int dirIndex = AConvert.ToInt32(strs[0]);
            int CH = AConvert.ToInt32(strs[1]);
            string peakName = strs[2];
            string compName = strs[3];
            string formula = strs[4];
            // The formula is evaluated before the folder is checked, so a formula that fails to
            // evaluate fails the step even when no peak would match.
            double val = AConvert.ToDouble(GetDataFromFormula(formula));
            param = param.Replace("Data/", "");
            List<string> dirs = Directory.GetDirectories(mConfig.GetRootPath() + "/Data/" + param).ToList();
            dirs.Sort();
            if (dirs.Count <= dirIndex)
            {
                return false;
            }
            if (dirIndex < 0)
            {
                dirIndex = dirs.Count + dirIndex;
            }
            if (dirIndex < 0)
            {
                return false;
            }
            if (Path.GetExtension(dirs[dirIndex]) == ".data") //比较扩展名  
            {
                DataInfo refInfo = mConfig.XmlRead(dirs[dirIndex] + "/Info.xml", typeof(DataInfo)) as DataInfo;
                if (refInfo.List.Count <= CH)
                {
                    return false;
                }
                string refHeaderfile = refInfo.List[CH].IntegCalibs;
                if (string.IsNullOrEmpty(refHeaderfile))
                {
                    refHeaderfile = refInfo.List[CH].Name + "_Calibs.xml";
                }
                IntegCalibs peakRets = mConfig.XmlRead(dirs[dirIndex] + "/" + refHeaderfile, typeof(IntegCalibs)) as IntegCalibs;
                if (peakRets == null)
                {
                    return false;
                }
                foreach (var p in peakRets.List)
                {
                    if (p.name == peakName)
                    {
                        if (compName.Contains(PelteTor.DevTestData.PeakHeight))
                        {
                            p.height = val;
                        }
                        else if (compName.Contains(PelteTor.DevTestData.PeakArea))
                        {
                            p.area = val;
                        }
                        else if (compName.Contains(PelteTor.DevTestData.PeakTime))
                        {
                            p.apexTime = val;
                        }
                        else if (compName.Contains(PelteTor.DevTestData.PeakConcentration))
                        {
                            p.rawCon = val;
                        }
                        else if (compName.Contains("公式"))
                        {
                            // A field naming the formula stores the formula text itself instead of
                            // its value.
                            p.formula = formula;
                        }
                        if (!mConfig.XmlWrite(dirs[dirIndex] + "/" + refHeaderfile, peakRets))
                        {
                            Notify_MesgChanged(param + "的标定配置更新失败");
                            mtd.Context = param + "结果失败";
                            return false;
                        }
                        return true;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Sends one command per .data run under param2, carrying calibDir and the run's path, with
        /// no pause between runs.
        /// </summary>
        private bool doReCalibData(MtdValue mtd, string cmd, string param, string param2)
        {
            param = param.Replace("Data/", "");
            param2 = param2.Replace("Data/", "");
            string calibDir = mConfig.GetRootPath() + "/Data/" + param;
            // An empty param selects the default calibration path instead of a data folder.
            if (string.IsNullOrEmpty(param))
            {
                calibDir = mConfig.GetRootPath() + SysParams.DataCalibPath;
            }
            List<string> dirs = Directory.GetDirectories(mConfig.GetRootPath() + "/Data/" + param2).ToList();
            dirs.Sort();
            for (int i = 0; i < dirs.Count; i++)
            {
                if (Path.GetExtension(dirs[i]) == ".data")
                {
                    string mesg = "INssRD " + calibDir + "," + dirs[i];
                    _prochroma.SendData(mesg, 1000);
                }
            }
            return true;
        }
        /// <summary>
        /// param2 is "count,interval,time,channel,variable". For each of the newest count .data
        /// runs, index 0 included, the channel's raw data goes through CalcSignalNoise. The
        /// smallest result across runs is stored with three decimals.
        /// </summary>
        private bool doCheckNoise(MtdValue mtd, string cmd, string param, string param2)
        {
            param = param.Replace("Data/", "");
            string[] strs = param2.Split(',');
            if (strs.Length < 2)
            {
                return false;
            }
            int numSample = AConvert.ToInt32(strs[0]);
            int interval = AConvert.ToInt32(strs[1]);
            int time = AConvert.ToInt32(strs[2]);
            int channel = AConvert.ToInt32(strs[3]);
            string dataName = strs[4];
            double calcNoise = double.MaxValue;
            string srcDir = mConfig.GetRootPath() + "/Data/" + ParseSNFromParam(param);
            List<string> dirs = Directory.GetDirectories(srcDir).ToList();
            dirs.Sort();
            // With no folders nothing is read, and the stored value is double.MaxValue formatted
            // with three decimals.
            int n = dirs.Count - numSample;
            if (dirs.Count == 0)
            {
                Log.Error("<TESTER> No data found in path " + srcDir);
            }
            for (int i = dirs.Count - 1; i >= 0 && i >= n; i--) //遍历每个文件夹
            {
                if (Path.GetExtension(dirs[i]) == ".data")
                {
                    DataInfo refInfo = mConfig.XmlRead(dirs[i] + "/Info.xml", typeof(DataInfo)) as DataInfo;
                    if (refInfo.List.Count <= channel)
                    {
                        return false;
                    }
                    DateValues rawData = DataDefiner.File2DateValues(dirs[i] + "/" + refInfo.List[channel].RawData);
                    if (rawData.List.Count == 0)
                    {
                        Log.Error("<TESTER> No point found in data " + dirs[i]);
                    }
                    double val = CalcSignalNoise(rawData, interval, time);
                    Log.Info($"<TESTER> Signal noise is {val} in data {dirs[i]}");
                    if (val < calcNoise)
                    {
                        calcNoise = val;
                    }
                }
            }
            SetVarValue(dataName, calcNoise.ToString("0.000"), DevTestState.Normal);
            return true;
        }
        /// <summary>
        /// param2 is "count,start,end,channel,variable". Same run selection as doCheckNoise: each
        /// run's spread between start and end is computed, and the smallest across runs is stored.
        /// </summary>
        private bool doCheckDrift(MtdValue mtd, string cmd, string param, string param2)
        {
            string[] strs = param2.Split(',');
            if (strs.Length < 2)
            {
                return false;
            }
            int numSample = AConvert.ToInt32(strs[0]);
            double startTime = AConvert.ToDouble(strs[1]);
            double endTime = AConvert.ToDouble(strs[2]);
            int channel = AConvert.ToInt32(strs[3]);
            string dataName = strs[4];
            double calcDrift = double.MaxValue;
            string srcDir = mConfig.GetRootPath() + "/Data/" + ParseSNFromParam(param);
            List<string> dirs = Directory.GetDirectories(srcDir).ToList();
            dirs.Sort();
            int n = dirs.Count - numSample;
            if (dirs.Count == 0)
            {
                Log.Error("<TESTER> No data found in path " + srcDir);
            }
            for (int i = dirs.Count - 1; i >= 0 && i >= n; i--) //遍历每个文件夹
            {
                if (Path.GetExtension(dirs[i]) == ".data")
                {
                    DataInfo refInfo = mConfig.XmlRead(dirs[i] + "/Info.xml", typeof(DataInfo)) as DataInfo;
                    if (refInfo.List.Count <= channel)
                    {
                        return false;
                    }
                    DateValues rawData = DataDefiner.File2DateValues(dirs[i] + "/" + refInfo.List[channel].RawData);
                    if (rawData.List.Count == 0)
                    {
                        Log.Error("<TESTER> No point found in data " + dirs[i]);
                    }
                    double val = CalcSignalDrift(rawData, startTime, endTime);
                    Log.Info($"<TESTER> Signal drift is {val} from {startTime}min to {endTime}min in data {dirs[i]}");
                    if (val < calcDrift)
                    {
                        calcDrift = val;
                    }
                }
            }
            SetVarValue(dataName, calcDrift.ToString("0.000"), DevTestState.Normal);
            return true;
        }
        /// <summary>
        /// Same run selection as doCheckDrift. It stores the smallest per-run average between start
        /// and end.
        /// </summary>
        private bool doGetSignalData(MtdValue mtd, string cmd, string param, string param2)
        {
            string[] strs = param2.Split(',');
            if (strs.Length < 2)
            {
                return false;
            }
            int numSample = AConvert.ToInt32(strs[0]);
            double startTime = AConvert.ToDouble(strs[1]);
            double endTime = AConvert.ToDouble(strs[2]);
            int channel = AConvert.ToInt32(strs[3]);
            string dataName = strs[4];
            double calcSignal = double.MaxValue;
            string srcDir = mConfig.GetRootPath() + "/Data/" + ParseSNFromParam(param);
            List<string> dirs = Directory.GetDirectories(srcDir).ToList();
            dirs.Sort();
            int n = dirs.Count - numSample;
            if (dirs.Count == 0)
            {
                Log.Error("<TESTER> No data found in path " + srcDir);
            }
            for (int i = dirs.Count - 1; i >= 0 && i >= n; i--) //遍历每个文件夹
            {
                if (Path.GetExtension(dirs[i]) == ".data")
                {
                    DataInfo refInfo = mConfig.XmlRead(dirs[i] + "/Info.xml", typeof(DataInfo)) as DataInfo;
                    if (refInfo.List.Count <= channel)
                    {
                        return false;
                    }
                    DateValues rawData = DataDefiner.File2DateValues(dirs[i] + "/" + refInfo.List[channel].RawData);
                    if (rawData.List.Count == 0)
                    {
                        Log.Error("<TESTER> No point found in data " + dirs[i]);
                    }
                    double val = CalcSignalData(rawData, startTime, endTime);
                    Log.Info($"<TESTER> Signal data is {val} from {startTime}min to {endTime}min in data {dirs[i]}");
                    if (val < calcSignal)
                    {
                        calcSignal = val;
                    }
                }
            }
            SetVarValue(dataName, calcSignal.ToString("0.000"), DevTestState.Normal);
            return true;
        }
        /// <summary>
        /// param2 is "channel,peak,count,variable". The peak's concentrations from the newest count
        /// runs, never index 0, give a sample standard deviation. It is multiplied by 3.143 and
        /// stored with four decimals. Fewer than two values fail.
        /// </summary>
        private bool doCheckLimit(MtdValue mtd, string cmd, string param, string param2)
        {
            string[] strs = param2.Split(',');
            if (strs.Length < 2)
            {
                return false;
            }
            int CH = AConvert.ToInt32(strs[0]);
            string peakName = strs[1];
            int numSample = AConvert.ToInt32(strs[2]);
            string valName = strs[3];
            param = param.Replace("Data/", "");
            List<string> dirs = Directory.GetDirectories(mConfig.GetRootPath() + "/Data/" + param).ToList();
            dirs.Sort();
            int n = dirs.Count - numSample;
            List<double> vals = new List<double>();
            for (int i = dirs.Count - 1; i >= 1 && i >= n; i--) //遍历每个文件夹
            {
                if (Path.GetExtension(dirs[i]) == ".data") //比较扩展名  
                {
                    DataInfo refInfo = mConfig.XmlRead(dirs[i] + "/Info.xml", typeof(DataInfo)) as DataInfo;
                    if (refInfo.List.Count <= CH)
                    {
                        return false;
                    }
                    string refHeaderfile = refInfo.List[CH].Peaks;
                    if (string.IsNullOrEmpty(refHeaderfile))
                    {
                        refHeaderfile = refInfo.List[CH].Name + "_Peaks.xml";
                    }
                    IntegResult peakRets = mConfig.XmlRead(dirs[i] + "/" + refHeaderfile, typeof(IntegResult)) as IntegResult;
                    if (peakRets == null)
                    {
                        return false;
                    }
                    foreach (var p in peakRets.List)
                    {
                        if (p.name == peakName)
                        {
                            vals.Add(p.rawCon);
                        }
                    }
                }
            }
            if (vals.Count < 2)
            {
                return false;
            }
            double sum = 0;
            foreach (var v in vals)
            {
                sum += v;
            }
            double mean = sum / vals.Count;
            sum = 0;
            foreach (var v in vals)
            {
                sum += (v - mean) * (v - mean);
            }
            // Example: 1.0, 1.2, 1.4 give mean 1.2, squared deviations summing to 0.08, s =
            // sqrt(0.04) = 0.2, so 0.6286.
            double limit = 3.143 * Math.Sqrt(sum / (vals.Count - 1));
            SetVarValue(valName, limit.ToString("0.0000"), DevTestState.Normal);
            return true;
        }
        /// <summary>
        /// param2 is "channel,peak,count,variable" or, with five or more fields,
        /// "channel,peak,field,count,variable", where field picks height, area, time or
        /// concentration. The default is concentration. The RSD in percent of values from the
        /// newest count runs, never index 0, is stored; fewer than two values fail.
        /// </summary>
        private bool doCheckRSD(MtdValue mtd, string cmd, string param, string param2)
        {
            int offset = 0;
            string[] strs = param2.Split(',');
            if (strs.Length < 2)
            {
                return false;
            }
            string rsdDataType = "浓度";
            // The extra field shifts count and variable one position to the right.
            if (strs.Length > 4)
            {
                offset = 1;
                rsdDataType = strs[2];
            }
            int CH = AConvert.ToInt32(strs[0]);
            string peakName = strs[1];
            int numSample = AConvert.ToInt32(strs[2 + offset]);
            string valName = strs[3 + offset];
            param = param.Replace("Data/", "");
            List<string> dirs = Directory.GetDirectories(mConfig.GetRootPath() + "/Data/" + param).ToList();
            dirs.Sort();
            int n = dirs.Count - numSample;
            List<double> vals = new List<double>();
            for (int i = dirs.Count - 1; i >= 1 && i >= n; i--) //遍历每个文件夹
            {
                if (Path.GetExtension(dirs[i]) == ".data") //比较扩展名  
                {
                    DataInfo refInfo = mConfig.XmlRead(dirs[i] + "/Info.xml", typeof(DataInfo)) as DataInfo;
                    if (refInfo.List.Count <= CH)
                    {
                        return false;
                    }
                    string refHeaderfile = refInfo.List[CH].Peaks;
                    if (string.IsNullOrEmpty(refHeaderfile))
                    {
                        refHeaderfile = refInfo.List[CH].Name + "_Peaks.xml";
                    }
                    IntegResult peakRets = mConfig.XmlRead(dirs[i] + "/" + refHeaderfile, typeof(IntegResult)) as IntegResult;
                    if (peakRets == null)
                    {
                        return false;
                    }
                    foreach (var p in peakRets.List)
                    {
                        if (p.name == peakName)
                        {
                            double val0 = 0;
                            if (rsdDataType.Contains(PelteTor.DevTestData.PeakHeight))
                            {
                                val0 = p.height;
                            }
                            else if (rsdDataType.Contains(PelteTor.DevTestData.PeakArea))
                            {
                                val0 = p.area;
                            }
                            else if (rsdDataType.Contains(PelteTor.DevTestData.PeakTime))
                            {
                                val0 = p.apexTime;
                            }
                            else if (rsdDataType.Contains(PelteTor.DevTestData.PeakConcentration))
                            {
                                val0 = p.rawCon;
                            }
                            vals.Add(val0);
                        }
                    }
                }
            }
            if (vals.Count < 2)
            {
                return false;
            }
            double sum = 0;
            foreach (var v in vals)
            {
                sum += v;
            }
            double mean = sum / vals.Count;
            sum = 0;
            foreach (var v in vals)
            {
                sum += (v - mean) * (v - mean);
            }
            // Example: 9, 10, 11 give s = 1 and mean 10, stored as 10.0000.
            double rsd = Math.Sqrt(sum / (vals.Count - 1)) / mean * 100;
            SetVarValue(valName, rsd.ToString("0.0000"), DevTestState.Normal);
            return true;
        }
        /// <summary>
        /// Passes param2 as a number to TestItems, saves the returned text in slot 0 of the record
        /// named param, and returns the test's result.
        /// </summary>
        private bool doCheckSEPCDC(MtdValue mtd, string cmd, string param, string param2)
        {
            string val = "";
            bool ret = _testItems.TestSEPCDC(ref val, AConvert.ToDouble(param2));
            SaveRecordToXml(param, 0, "", val);
            return ret;
        }

        /// <summary>
        /// Evaluates param2 with variable substitution and stores it under param with five decimals
        /// and Normal state.
        /// </summary>
        private bool doFormula(MtdValue mtd, string cmd, string param, string param2)
        {
            double ret = GetDataFromFormula(param2);
            SetVarValue(param, ret.ToString("0.00000"), DevTestState.Normal);
            return true;
        }
        /// <summary>
        /// Sends param2, with [name] variables substituted, to the first system module named param
        /// that is a ClientInterface. No match fails.
        /// </summary>
        private bool doSendCmd(MtdValue mtd, string cmd, string param, string param2)
        {
            foreach (var m in this.SysCtrl.Modules)
            {
                if (m.GetName() == param && m is ClientInterface)
                {
                    (m as ClientInterface).SendData(GetStrWithVars(param2), 0);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Polls the named data once a second for up to param2 seconds. READY passes and ERROR
        /// fails; a timeout shows a warning box and fails. An unknown name fails at once.
        /// </summary>
        private bool doWaitReady(MtdValue mtd, string cmd, string param, string param2)
        {
            DataStruct ret = this.SysCtrl.GetData(param);
            if (ret == null)
            {
                return false;
            }

            int time = AConvert.ToInt32(param2);
            for (int i = 0; i < time; i++)
            {
                Thread.Sleep(1000);
                ret = this.SysCtrl.GetData(param);
                if (ret.State == DataState.READY)
                {
                    return true;
                }
                else if (ret.State == DataState.ERROR)
                {
                    return false;
                }
            }
            mMessageBox.ShowWarning(param + "未能在" + param2 + "秒内就绪");
            return false;
        }
        /// <summary>
        /// Shows the input form with names from param and default values from param2, which must
        /// have equal counts. On confirm, each value is stored without a state change. With no
        /// form, or on cancel, the step fails.
        /// </summary>
        private bool doInputText(MtdValue mtd, string cmd, string param, string param2)
        {

            string[] names = param.Split(',');
            string[] values = param2.Split(',');
            if (names.Length != values.Length)
            {
                return false;
            }
            if (InputForm != null)
            {
                InputForm.Names = new List<string>(names);
                InputForm.Values = new List<string>(values);
                if (InputForm.ShowDialog())
                {
                    for (int i = 0; i < InputForm.Values.Count; i++)
                    {
                        SetVarValue(InputForm.Names[i], InputForm.Values[i]);
                    }
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// param names the data, and the first field of param2 names the variable that receives its
        /// mean.
        /// </summary>
        private bool doGetData(MtdValue mtd, string cmd, string param, string param2)
        {
            string varName = param;
            string[] param2s = param2.Split(',');
            if (param2s.Length < 1)
            {
                return false;
            }
            string dataName = param2s[0];
            int time = 0;
            if (param2s.Length == 2)
            {
                time = AConvert.ToInt32(param2s[1]);
            }
            int count = 0;
            double value = 0;
            // Takes time+1 one-second samples across every system module that returns the data.
            // Example: two modules reporting 4 and 6 give 5. No module ever returning it fails.
            for (int i = 0; i <= time; i++)
            {
                Thread.Sleep(1000);
                for (int j = 0; j < this.SysCtrl.Modules.Count; j++)
                {
                    DataStruct ret = this.SysCtrl.Modules[j].GetData(varName);
                    if (ret != null)
                    {
                        value += ret.Value;
                        count++;
                    }
                }
            }
            if (count == 0)
            {
                return false;
            }
            SetVarValue(dataName, (value / count).ToString(), DevTestState.Normal);
            return true;
        }
        /// <summary>
        /// param names data items, and param2 is "seconds,var1,var2,..." with one variable per
        /// name. Each name is read through SysCtrl once a second, seconds+1 times, and its max
        /// minus min is stored. Example: readings 3.0, 3.4, 3.1 store 0.400.
        /// </summary>
        private bool doTestData(MtdValue mtd, string cmd, string param, string param2)
        {

            string[] names = param.Split(',');
            string[] param2s = param2.Split(',');
            if (param2s.Length != names.Length + 1)
            {
                return false;
            }
            int time = AConvert.ToInt32(param2s[0]);
            double[] mins = new double[names.Length];
            double[] maxs = new double[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                mins[i] = Double.MaxValue;
                maxs[i] = Double.MinValue;
            }
            for (int i = 0; i <= time; i++)
            {
                Thread.Sleep(1000);
                for (int j = 0; j < names.Length; j++)
                {
                    double value = this.SysCtrl.GetData(names[j]).Value;
                    if (mins[j] > value)
                    {
                        mins[j] = value;
                    }
                    if (maxs[j] < value)
                    {
                        maxs[j] = value;
                    }
                }
            }
            for (int i = 0; i < names.Length; i++)
            {
                SetVarValue(param2s[i + 1], (maxs[i] - mins[i]).ToString("0.000"), DevTestState.Normal);
            }
            return true;
        }
        /// <summary>
        /// param "module,variable" stores the variable's value, with [SN_..] resolved, under test
        /// code param2 for that module's serial, and updates the record variable. A single field is
        /// handled as doSaveRecord. Unknown module names fail, and the insert's own result is not
        /// checked.
        /// </summary>
        private bool doSaveVarToDB(MtdValue mtd, string cmd, string param, string param2)
        {
            string[] strs = param.Split(',');
            if (strs.Length==1)
            {
                return doSaveRecord(mtd,cmd,param,param2);
            }
            if (strs.Length < 2)
            {
                return false;
            }
            if(!_status.SNs.ContainsKey(strs[0]))
            {
                return false;
            }
            string SN = _status.SNs[strs[0]];
            string dataValueStr = GetDataFromName(strs[1]);
            dataValueStr = ParseSNFromParam(dataValueStr);            
            InsertTestData(SN, param2, dataValueStr, "Tester=" + mTestData.ModuleSN, strs[1]);
            return true;
        }
        /// <summary>
        /// param2 is "record,start". Each variable in param goes into consecutive record slots from
        /// start, with its current value. Example: "A,B" with start 2 fills slots 2 and 3. The
        /// record goes to the database only when all slots succeed.
        /// </summary>
        private bool doSaveRecord(MtdValue mtd, string cmd, string param, string param2)
        {
            string[] variables = param.Split(',');
            string[] param2s = param2.Split(',');
            if (param2s.Length < 2)
            {
                return false;
            }
            int recIndex = AConvert.ToInt32(param2s[1]);
            bool ret = true;
            foreach (var v in variables)
            {
                ret &= SaveRecordToXml(param2s[0], recIndex, v, GetDataFromName(v));
                recIndex++;
            }
            if (ret)
            {
                ret = SaveRecordToDB(param2s[0]);
            }
            return ret;
        }
        /// <summary>
        /// param2 is "dest,index,count[,newName]". Runs under param are sorted, and count runs from
        /// index, counting from the end when negative, are copied into dest.
        /// </summary>
        private bool doCopyData(MtdValue mtd, string cmd, string param, string param2)
        {
            string[] strs = param2.Split(',');
            if (strs.Length < 3)
            {
                return false;
            }
            int index = AConvert.ToInt32(strs[1]);
            int n = AConvert.ToInt32(strs[2]);
            param = param.Replace("Data/", "");
            List<string> dirs = Directory.GetDirectories(mConfig.GetRootPath() + "/Data/" + param).ToList();
            dirs.Sort();
            strs[0] = strs[0].Replace("Data/", "");
            string destDir = mConfig.GetRootPath() + "/Data/" + strs[0];
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }
            if (index < 0)
            {
                index = dirs.Count + index;
            }
            if (index < 0)
            {
                return false;
            }
            // With newName, the copied folder dest/runName is renamed to newName after any
            // existing folder of that name is deleted. Only the last copied run therefore stays
            // under newName.
            for (int i = index; i < dirs.Count && i < index + n; i++)
            {
                mConfig.CopyDirectory(dirs[i], destDir);
                if (strs.Length > 3)
                {
                    if (Directory.Exists(destDir + "/" + strs[3]))
                    {
                        Directory.Delete(destDir + "/" + strs[3], true);
                        Thread.Sleep(1000);
                    }
                    string runName = Path.GetFileName(dirs[i]);
                    Directory.Move(destDir + "/" + runName, destDir + "/" + strs[3]);
                }
            }
            return true;
        }
        /// <summary>
        /// param is the port name. param2, when it has exactly four fields, gives baud, parity
        /// name, data bits and stop-bits name; otherwise the values are 9600, none, 8 and one. Any
        /// failure is logged and fails the step.
        /// </summary>
        private bool doSerialPortOpen(MtdValue mtd, string cmd, string param, string param2)
        {
            try
            {
                int baudRate = 9600;
                Parity parity = Parity.None;
                int dataBits = 8;
                StopBits stopBits = StopBits.One;
                if (!string.IsNullOrWhiteSpace(param2))
                {
                    string[] paramStrs = param2.Split(',');
                    if (paramStrs.Length == 4)
                    {
                        baudRate = AConvert.ToInt32(paramStrs[0]);
                        // Enum.Parse expects the enum member names, for example Even or Two.
                        parity = (Parity)Enum.Parse(typeof(Parity), paramStrs[1]);
                        dataBits = AConvert.ToInt32(paramStrs[2]);
                        stopBits = (StopBits)Enum.Parse(typeof(StopBits), paramStrs[3]);
                    }
                }
                // An existing port of that name is closed, reconfigured and reopened. A new one
                // gets four-second timeouts and is kept for later steps.
                var serialPort = serialPorts.FirstOrDefault(x => x.PortName == param);
                if (serialPort == null)
                {
                    serialPort = new SerialPort(param);
                    serialPort.ReadTimeout = 4 * 1000;
                    serialPort.WriteTimeout = 4 * 1000;
                    serialPorts.Add(serialPort);
                }
                else if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                serialPort.BaudRate = baudRate;
                serialPort.Parity = parity;
                serialPort.StopBits = stopBits;
                serialPort.DataBits = dataBits;
                serialPort.Open();
                Log.Info("串口打开成功:" + param);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
        
        /// <summary>
        /// Writes param2 followed by the port's NewLine to an opened port. An unknown port logs a
        /// warning and fails.
        /// </summary>
        private bool doSerialPortWriteLine(MtdValue mtd, string cmd, string param, string param2)
        {
            try
            {
                Log.Info(param+":"+param2);
                var serialPort = serialPorts.FirstOrDefault(x => x.PortName == param);
                if (serialPort != null)
                {
                    serialPort.WriteLine(param2);
                    Log.Info(param+":发送成功");
                    return true;
                }
                else
                {
                    Log.Warn(param+":未找到串口设备");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
        
        /// <summary>
        /// Starts a background read and returns at once; doSerialPortCompare waits for it later. An
        /// unknown port fails.
        /// </summary>
        private bool doSerialPortReadLine(MtdValue mtd, string cmd, string param, string param2)
        {
            try
            {
                Log.Info(param+":"+param2);
                var serialPort = serialPorts.FirstOrDefault(x => x.PortName == param);
                if (serialPort != null)
                {

                    Task<string> task = Task.Run(() =>
                    {
                        Log.Info("转换数据");
                        var timeout = AConvert.ToInt32(param2);
                        Log.Info($"超时:{timeout}");
                        // param2 is the timeout in seconds, 3 when not positive. A single Read
                        // call returns only the bytes available then, up to 1024, decoded as
                        // UTF-8.
                        serialPort.ReadTimeout = timeout > 0 ? timeout * 1000 : 3*1000;
                        int length = 1024;
                        byte[] buff = new byte[length];
                        int readLen = serialPort.Read(buff, 0, length);
                        string result = Encoding.UTF8.GetString(buff, 0, readLen);
                        Log.Info(param+"接收数据:"+result);
                        return result;
                    });
                    // A later read on the same port replaces the earlier one.
                    serialReads[param] = task;
                    Log.Info("添加接收数据到任务中");
                    return true;
                }
                else
                {
                    Log.Warn(param + ":未找到串口设备");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Waits for the port's pending read and passes when its text equals param2 after trimming
        /// both. A read timeout surfaces as an exception from Wait and fails the step.
        /// </summary>
        private bool doSerialPortCompare(MtdValue mtd, string cmd, string param, string param2)
        {
            try
            {
                if (serialReads.TryGetValue(param, out Task<string> task))
                {
                    task.Wait();
                    Log.Info("对比数据:"+param2+" "+task.Result);
                    if (param2.Trim() == task.Result.Trim())
                    {
                        return true;
                    }
                }
                else
                {
                    Log.Warn(param + ":未找到串口设备");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Waits about eleven seconds at most for _thermCtrl to connect. It then pulses seven pin
        /// pairs in turn, pin 27+i with pairedPins[i], 200 ms on and 200 ms off. Example: the first
        /// pair is 27 and 11, the last 33 and 10.
        /// </summary>
        private bool doTCPDO(MtdValue mtd, string cmd, string param, string param2)
        {
            try
            {
                int[] pairedPins = new int[]{11,12,13,14,8,9,10};
                var wait = 0;
                if (_thermCtrl == null)
                {
                    return false;
                }
                while (!_thermCtrl.IsConnected())
                {
                    Thread.Sleep(1000);
                    if (wait++ > 9) return false;
                }

                for (int i = 0; i < pairedPins.Length; i++)
                {
                    Console.WriteLine(i);
                    _thermCtrl.SetGPIO(i + 27, true);
                    _thermCtrl.SetGPIO(pairedPins[i], true);
                    Thread.Sleep(200);
                    _thermCtrl.SetGPIO(i + 27, false);
                    _thermCtrl.SetGPIO(pairedPins[i], false);
                    Thread.Sleep(200);
                }                
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
        /// <summary>
        /// Closes the port if open and drops its pending read. The port object stays in serialPorts
        /// for a later open.
        /// </summary>
        private bool doSerialPortClose(MtdValue mtd, string cmd, string param, string param2)
        {
            try
            {
                var serialPort = serialPorts.FirstOrDefault(x => x.PortName == param);
                if (serialPort != null)
                {
                    if (serialPort.IsOpen) serialPort.Close();
                    serialReads.TryRemove(param,out Task<string> task);
                    return true;
                }
                else
                {
                    Log.Info(param + "关闭的串口不存在");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
        /// <summary>
        /// Resolves [SN_..] placeholders in both paths and uploads while holding the lock on this
        /// instance, so it cannot overlap Start's locked section or message notifications.
        /// </summary>
        private bool doUploadFile(MtdValue mtd, string cmd, string param, string param2)
        {
            try
            {
                lock (this)
                {
                    RespMsg msg = UploadFile(mConfig.GetRootPath() + "/" + ParseSNFromParam(param), ParseSNFromParam(param2));
                    Log.Info(msg.Info);
                    return msg.Result;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
        /// <summary>
        /// strs[0] selects an action on paths relative to the root: 0 prefixes each file in folder
        /// param with strs[1]; 1 copies folder param, as given, to the desktop under the device
        /// serial plus strs[1]; 2 copies file param into folder strs[1]; 3 replaces strs[1] with
        /// strs[2] in matching file names; 4 and 5 round peak results or calibration tables in file
        /// param to strs[1] decimals. Other numbers pass.
        /// </summary>
        private bool doDealFile(MtdValue mtd, string cmd, string param, string param2)
        {
            string[] strs = param2.Split(',');
            if (strs.Length < 2)
            {
                return false;
            }
            int type = AConvert.ToInt32(strs[0]);
            switch (type)
            {
                case 0:
                    {
                        List<string> allFiles = Directory.GetFiles(mConfig.GetRootPath() + "/" + param).ToList();
                        foreach (var f in allFiles)
                        {
                            string dirPath = Path.GetDirectoryName(f);
                            string fileName = Path.GetFileName(f);
                            if (File.Exists(dirPath + "/" + strs[1] + fileName))
                            {
                                File.Delete(dirPath + "/" + strs[1] + fileName);
                                // After deleting, waits up to ten seconds, in 100 ms steps, for
                                // the target to disappear before the move.
                                for (int i = 0; i < 100; i++)
                                {
                                    if (!File.Exists(dirPath + "/" + strs[1] + fileName))
                                    {
                                        break;
                                    }
                                    Thread.Sleep(100);
                                }
                            }
                            File.Move(f, dirPath + "/" + strs[1] + fileName);

                        }
                    }
                    break;
                case 1:
                    mConfig.CopyDirectory(param, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "/" + _records.DeviceSN + strs[1]);
                    break;
                case 2:
                    {
                        string fileName = Path.GetFileName(param);
                        File.Copy(mConfig.GetRootPath() + "/" + param, mConfig.GetRootPath() + "/" + strs[1] + "/" + fileName, true);
                    }
                    break;
                case 3:
                    {
                        List<string> allFiles = Directory.GetFiles(mConfig.GetRootPath() + "/" + param).ToList();
                        foreach (var f in allFiles)
                        {
                            string dirPath = Path.GetDirectoryName(f);
                            string fileName = Path.GetFileName(f);
                            if (fileName.Contains(strs[1]))
                            {
                                fileName = fileName.Replace(strs[1], strs[2]);
                                if (File.Exists(dirPath + "/" + fileName))
                                {
                                    File.Delete(dirPath + "/" + fileName);
                                    Thread.Sleep(1000);
                                }
                                File.Move(f, dirPath + "/" + fileName);
                            }

                        }
                    }
                    break;
                case 4:
                    {
                        int dataLen = AConvert.ToInt32(strs[1]);
                        if (!File.Exists(mConfig.GetRootPath() + "/" + param))
                        {
                            return false;
                        }
                        IntegResult peakRets = mConfig.XmlRead(mConfig.GetRootPath() + "/" + param, typeof(IntegResult)) as IntegResult;
                        if (peakRets == null)
                        {
                            return false;
                        }
                        foreach (var p in peakRets.List)
                        {
                            p.height = Math.Round(p.height, dataLen);
                            p.rawCon = Math.Round(p.rawCon, dataLen);
                            p.area = Math.Round(p.area, dataLen);
                            p.apexTime = Math.Round(p.apexTime, dataLen);
                        }
                        if (!mConfig.XmlWrite(mConfig.GetRootPath() + "/" + param, peakRets))
                        {
                            return false;
                        }
                    }
                    break;
                case 5:
                    {
                        int dataLen = AConvert.ToInt32(strs[1]);
                        if (!File.Exists(mConfig.GetRootPath() + "/" + param))
                        {
                            return false;
                        }
                        IntegCalibs peakRets = mConfig.XmlRead(mConfig.GetRootPath() + "/" + param, typeof(IntegCalibs)) as IntegCalibs;
                        if (peakRets == null)
                        {
                            return false;
                        }
                        foreach (var p in peakRets.List)
                        {
                            p.height = Math.Round(p.height, dataLen);
                            p.rawCon = Math.Round(p.rawCon, dataLen);
                            p.area = Math.Round(p.area, dataLen);
                            p.apexTime = Math.Round(p.apexTime, dataLen);
                        }
                        if (!mConfig.XmlWrite(mConfig.GetRootPath() + "/" + param, peakRets))
                        {
                            return false;
                        }
                    }
                    break;
                default:
                    break;
            }

            return true;
        }
        /// <summary>
        /// Writes each variable in param2 into slot i of record param with its current value. Every
        /// slot is tried, and the result is false if any fails.
        /// </summary>
        private bool doTestRecord(MtdValue mtd, string cmd, string param, string param2)
        {
            bool ret = true;
            string[] varNames = param2.Split(',');
            for (int i = 0; i < varNames.Length; i++)
            {
                ret &= SaveRecordToXml(param, i, varNames[i], GetDataFromName(varNames[i]));
            }
            return ret;
        }
        /// <summary>
        /// Compares variable param with limits taken from the database spec when param2 is
        /// "&lt;code&gt;", or otherwise from "min;max", where each part is a variable or a literal.
        /// The range is inclusive. The variable's limits and state are updated, and a message is
        /// sent either way.
        /// </summary>
        private bool doCompValue(MtdValue mtd, string cmd, string param, string param2)
        {
            bool ret = true;
            string[] limits = param2.Split(';');
            double val = AConvert.ToDouble(GetDataFromName(param));
            double limitMin = 0;
            double limitMax = 0;
            // Example: "<C>" looks up spec C, while "4;5" with value 4.2 passes.
            if(param2[0]=='<')
            {
                DBTestSpec spec = DBCommon.GetInstance().GetTestSpecItem(param2.TrimStart('<').TrimEnd('>'));
                limitMin = spec.Lower;
                limitMax = spec.Upper;
            }
            else
            {
                limitMin = AConvert.ToDouble(GetDataFromName(limits[0]));
                limitMax = AConvert.ToDouble(GetDataFromName(limits[1]));
            }
            DevTestData data = _records.Variables.Find(a => a.Name == param);
            if (data == null)
            {
                data = new DevTestData(param, val.ToString("0.00"));
                _records.Variables.Add(data);
            }
            data.MinValue = limitMin;
            data.MaxValue = limitMax;
            string mesg = string.Format("对比数值:{0}={1:0.000},范围应为{2:0.000}-{3:0.000}", param, val, limitMin, limitMax);
            if (val < limitMin || val > limitMax)
            {
                SetVarValue(param, null, DevTestState.Fail);
                Notify_MesgChanged(mesg + "结果失败");
                mtd.Context = mesg + "结果失败";
                ret = false;
            }
            else
            {
                SetVarValue(param, null, DevTestState.Passed);
                Notify_MesgChanged(mesg + "结果成功");
            }
            // With ShowError off, set by ThreadRunSeparately from the item, a failed comparison
            // still lets the step pass.
            return ret || !ShowError;
        }
        /// <summary>
        /// param is "name,value". The value is used as a number if it parses; otherwise it is the
        /// name of system data whose value is taken, and an unknown name keeps the text. It is
        /// stored with Normal state and reported.
        /// </summary>
        private bool doSetVar(MtdValue mtd, string cmd, string param, string param2)
        {
            string[] param1 = param.Split(',');
            try
            {
                double val = Convert.ToDouble(param1[1]);
                param1[1] = val.ToString();
            }
            catch
            {
                DataStruct data = this.SysCtrl.GetData(param1[1]);
                if (data != null)
                {
                    param1[1] = data.Value.ToString();
                }
            }
            SetVarValue(param1[0], param1[1], DevTestState.Normal);
            Notify_MesgChanged(string.Format("设置变量{0}为{1}", param1[0], param1[1]));
            return true;
        }

        private bool doCommon(MtdValue mtd, string cmd, string param, string param2)
        {
            return true;
        }
        #endregion
        /// <summary>
        /// The shape every step handler shares: the method step, its name, then its two parameters
        /// as strings.
        /// </summary>
        public delegate bool stepFunc(MtdValue mtd, string cmd, string param, string param2);
    }
}

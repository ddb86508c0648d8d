// Stand-in for the workstation's system controller (PelteTor.Modules.SysCtrl): holds the modules,
// runs the current sequence's methods step by step on a background thread and reports its status
// once a second and on each change of run state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    public delegate bool SysStateChangedFunc(SysCtrlStatus status, SysCtrlUsrCfg cfg);

    public interface ISysCtrl
    {
        List<IModule> Modules { get; }
        SysCtrlStatus Status { get; }
        event SysStateChangedFunc SysStateChanged;
        bool IsIdle();
        RUNState GetState();
        void Start(int runNum);
        void Start(int runNum, bool clear);
        void Stop();
        DataStruct GetData(string name);
        void ToMtdState(ref MtdValues mtds);
    }

    public class SysCtrl : ISysCtrl
    {
        private readonly SysCtrlUsrCfg _usrCfg = new SysCtrlUsrCfg();
        private Thread _runThread;
        private volatile bool _needStop;
        private readonly object _reportLock = new object();
        private readonly Timer _reportTimer;

        public List<IModule> Modules { get; } = new List<IModule>();
        public SysCtrlStatus Status { get; } = new SysCtrlStatus();
        public event SysStateChangedFunc SysStateChanged;

        public SysCtrl()
        {
            _reportTimer = new Timer(a => Report(), null, 1000, 1000);
        }
        public bool IsIdle()
        {
            return Status.RunState == RUNState.Idle || Status.RunState == RUNState.Stop;
        }
        public RUNState GetState()
        {
            return Status.RunState;
        }
        public void Start(int runNum)
        {
            Start(runNum, false);
        }
        public void Start(int runNum, bool clear)
        {
            if (!IsIdle())
            {
                Log.Warn("系统正在运行,无法启动");
                return;
            }
            Sequence seq = SeqInterface.GetInstance().CurSeq;
            if (seq == null)
            {
                Log.Warn("没有可运行的序列");
                return;
            }
            _needStop = false;
            Status.SeqName = seq.Name;
            Status.RunStep = "";
            SetState(RUNState.Run);
            _runThread = new Thread(() => ThreadRun(seq, runNum));
            _runThread.IsBackground = true;
            _runThread.Start();
        }
        public void Stop()
        {
            _needStop = true;
            if (Status.RunState == RUNState.Error || Status.RunState == RUNState.Finish || Status.RunState == RUNState.Idle)
            {
                SetState(RUNState.Stop);
            }
        }
        public DataStruct GetData(string name)
        {
            foreach (var m in Modules.ToList())
            {
                DataStruct ret = m.GetData(name);
                if (ret != null)
                {
                    return ret;
                }
            }
            return null;
        }
        public void ToMtdState(ref MtdValues mtds)
        {
            foreach (var step in mtds.List)
            {
                RunStep(step);
            }
        }
        private void SetState(RUNState state)
        {
            lock (_reportLock)
            {
                if (Status.RunState == state)
                {
                    return;
                }
                Status.RunState = state;
                Log.Info("系统状态:" + state);
                Report();
            }
        }
        //------------------------------------------------
        // 上报状态: 定时器与状态变化一次只报一个
        //------------------------------------------------
        private void Report()
        {
            lock (_reportLock)
            {
                SysStateChanged?.Invoke(Status, _usrCfg);
            }
        }
        //------------------------------------------------
        // 把一个步骤交给持有该方法项的第一个模块
        //------------------------------------------------
        private bool RunStep(MtdValue step)
        {
            IModule module = Modules.ToList().FirstOrDefault(m => m.GetMtdItems()?.Any(a => a.Name == step.Name) == true);
            if (module == null)
            {
                step.Context = "没有模块支持方法项" + step.Name;
                return false;
            }
            return module.SetMtdValue(step);
        }
        private void ThreadRun(Sequence seq, int runNum)
        {
            try
            {
                List<SeqItem> items = new List<SeqItem>(seq.List);
                if (seq.OpenSeq2)
                {
                    items.AddRange(seq.List2);
                }
                for (int n = 0; n < runNum && !_needStop; n++)
                {
                    foreach (var item in items)
                    {
                        MtdValues mtds = MtdInterface.GetInstance().LoadFromName(item.MtdName);
                        if (mtds == null)
                        {
                            Status.RunStep = "方法" + item.MtdName + "不存在";
                            SetState(RUNState.Error);
                            return;
                        }
                        Status.MtdName = item.MtdName;
                        Status.TotalTime = mtds.List.Count > 0 ? mtds.List.Max(a => a.Time) : 0;
                        foreach (var step in mtds.List.OrderBy(a => a.Time))
                        {
                            if (_needStop)
                            {
                                SetState(RUNState.Stop);
                                return;
                            }
                            Status.NowTime = step.Time;
                            if (!RunStep(step))
                            {
                                Status.RunStep = step.Name + ":" + step.Context;
                                SetState(RUNState.Error);
                                return;
                            }
                        }
                    }
                }
                if (_needStop)
                {
                    SetState(RUNState.Stop);
                    return;
                }
                SetState(RUNState.Finish);
                Thread.Sleep(1000);
                SetState(RUNState.Idle);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                Status.RunStep = ex.Message;
                SetState(RUNState.Error);
            }
        }
    }
}

// Stand-in for the workstation's device modules (PelteTor.Modules): the devices are not rebuilt.
// Each module reads its name, id, errors and method items from its system file and its SN and
// readings from its user file, serves the file's current readings and logs the commands it is sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    public class ClientSysCfg
    {
        public string Name = "";
        public uint ModuleId = 0;
        public List<ErrorCfg> ErrorList = new List<ErrorCfg>();
        public List<MtdItem> MtdList = new List<MtdItem>();
    }

    public class ClientUsrCfg
    {
        public string SN = "";
        public List<DataStruct> Datas = new List<DataStruct>();
    }

    public class ClientInterface : IModule
    {
        protected ClientUsrCfg _usrCfg = new ClientUsrCfg();
        private bool _isInit = false;
        private string _usrFile = "";
        private DateTime _usrFileTime;

        public ClientSysCfg SysCfg { get; set; } = new ClientSysCfg();
        public string SN { get; set; } = "---";
        /// <summary>
        /// Commands sent to the device, in order.
        /// </summary>
        public List<string> SentCmds { get; } = new List<string>();

        public virtual bool Init(string sysFile, string usrFile)
        {
            ClientSysCfg sysCfg = mConfig.XmlRead(sysFile, typeof(ClientSysCfg)) as ClientSysCfg;
            if (sysCfg == null)
            {
                return false;
            }
            SysCfg = sysCfg;
            _usrFile = usrFile;
            _usrFileTime = File.GetLastWriteTimeUtc(usrFile);
            _usrCfg = mConfig.XmlRead(usrFile, typeof(ClientUsrCfg)) as ClientUsrCfg ?? new ClientUsrCfg();
            SN = _usrCfg.SN;
            _isInit = true;
            return true;
        }
        public string GetName()
        {
            return SysCfg.Name;
        }
        public ModuleState GetState()
        {
            return _isInit ? ModuleState.Ready : ModuleState.Init;
        }
        public List<ErrorCfg> GetErrorCfgs()
        {
            foreach (var e in SysCfg.ErrorList)
            {
                e.ModuleId = SysCfg.ModuleId;
            }
            return SysCfg.ErrorList;
        }
        public List<MtdItem> GetMtdItems()
        {
            return SysCfg.MtdList;
        }
        public virtual bool SetMtdValue(MtdValue data)
        {
            Log.Info(GetName() + " 执行 " + data.Name);
            return true;
        }
        public DataStruct GetData(string key)
        {
            // The user file is read again once rewritten; an unreadable file keeps the last readings.
            lock (this)
            {
                DateTime time = _isInit ? File.GetLastWriteTimeUtc(_usrFile) : _usrFileTime;
                if (time != _usrFileTime && mConfig.XmlRead(_usrFile, typeof(ClientUsrCfg)) is ClientUsrCfg usrCfg)
                {
                    _usrCfg = usrCfg;
                    _usrFileTime = time;
                }
            }
            return _usrCfg.Datas.FirstOrDefault(a => a.Name == key);
        }
        public string SendData(string cmd, int timeout)
        {
            Log.Info(GetName() + " <- " + cmd);
            lock (SentCmds)
            {
                SentCmds.Add(cmd);
            }
            return "";
        }
    }

    //------------------------------------------------
    // 测试工具控制板
    //------------------------------------------------
    public class P60040 : ClientInterface
    {
        public int TestError = 0;
        public int ThermState = 0;
        /// <summary>
        /// Output state by GPIO pin.
        /// </summary>
        public Dictionary<int, bool> GPIO { get; } = new Dictionary<int, bool>();

        public void SetGPIO(int pin, bool on)
        {
            lock (GPIO)
            {
                GPIO[pin] = on;
            }
            Log.Info(GetName() + " GPIO" + pin + (on ? " 开" : " 关"));
        }
        public bool IsConnected()
        {
            return GetState() == ModuleState.Ready;
        }
    }

    public class SEPC : ClientInterface
    {
        public enum MODULE_ID
        {
            LIQUID_INLET1 = 1,
            LIQUID_DETECTER1 = 2,
            LIQUID_TANK3 = 3,
        }
    }

    public class F6800 : ClientInterface
    {
    }

    //------------------------------------------------
    // 色谱工作站接口
    //------------------------------------------------
    public class ProChromInterface : ClientInterface
    {
    }
}

// Stand-in for the workstation's services (PelteTor.Service): the sequence service contract, the
// instrument's service record and the FTP store client (FluentFTP against a local FTP server).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FluentFTP;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Service
{
    public interface ISeqService
    {
        Sequence CurSeq { get; set; }
        Sequence LoadFromName(string name);
        Sequence LoadFromName(string name, bool showError);
        RespMsg Apply(Sequence seq);
    }

    //------------------------------------------------
    // 仪器服务记录: <root>/SysCfg/ServiceData.xml
    //------------------------------------------------
    public class Sqliter
    {
        private static Sqliter mSelf;

        public class ServiceData
        {
            public string Name = "";
            public string SN = "";
        }

        public static Sqliter GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new Sqliter();
            }
            return mSelf;
        }
        public ServiceData GetServiceData(string name)
        {
            var datas = mConfig.XmlRead(mConfig.GetRootPath() + "/SysCfg/ServiceData.xml", typeof(List<ServiceData>)) as List<ServiceData>;
            ServiceData ret = datas?.FirstOrDefault(a => a.Name == name);
            return ret ?? new ServiceData() { Name = name };
        }
    }

    //------------------------------------------------
    // FTP存储: 配置在 <root>/SysCfg/FTPConfig.xml
    //------------------------------------------------
    public class FtpHelper
    {
        public class FTPConfigSysCfg
        {
            public string FTPIP = "127.0.0.1";
            public int FTPPort = 21;
            public string FTPUser = "";
            public string FTPPassword = "";
            public string DBIP = "";
            public string User1 = "";
            public string User2 = "";
        }

        public string FTPPath { get; set; } = "/";

        public static FTPConfigSysCfg ReadFTPConfig()
        {
            string file = mConfig.GetRootPath() + "/SysCfg/FTPConfig.xml";
            if (!File.Exists(file))
            {
                return null;
            }
            return mConfig.XmlRead(file, typeof(FTPConfigSysCfg)) as FTPConfigSysCfg;
        }
        private static FtpClient Connect()
        {
            FTPConfigSysCfg cfg = ReadFTPConfig();
            if (cfg == null)
            {
                throw new InvalidOperationException("FTP配置不存在");
            }
            var client = new FtpClient(cfg.FTPIP, cfg.FTPUser, cfg.FTPPassword, cfg.FTPPort);
            client.Connect();
            return client;
        }
        public static bool FileUpLoad(string file, string dir)
        {
            try
            {
                using (var client = Connect())
                {
                    string remote = dir.TrimEnd('/') + "/" + Path.GetFileName(file);
                    return client.UploadFile(file, remote, FtpRemoteExists.Overwrite, true) == FtpStatus.Success;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
        public static List<string> GetFileList(string dir)
        {
            try
            {
                using (var client = Connect())
                {
                    return client.GetNameListing(dir).Select(a => Path.GetFileName(a)).ToList();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return new List<string>();
        }
    }
}

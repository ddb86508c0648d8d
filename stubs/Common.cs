// Stand-in for the workstation's common library (PelteTor.Common): configuration files, value
// conversion, operator dialogs, error list, method and sequence files and raw detector data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Service;

namespace PelteTor.Common
{
    //------------------------------------------------
    // 配置文件读写
    //------------------------------------------------
    public static class mConfig
    {
        /// <summary>
        /// The host's install folder; the program's base directory unless the host sets another.
        /// </summary>
        public static string RootPath = AppContext.BaseDirectory.TrimEnd('/', '\\');

        public static string GetRootPath()
        {
            return RootPath;
        }
        // Object-typed values (such as a DevTestState in a method parameter) round-trip because
        // the public enums of the type's assembly are handed to the serializer.
        private static XmlSerializer GetSerializer(Type type)
        {
            Type[] extra = type.Assembly.GetExportedTypes().Where(t => t.IsEnum).ToArray();
            return new XmlSerializer(type, extra);
        }
        public static object XmlRead(string file, Type type)
        {
            try
            {
                if (!File.Exists(file))
                {
                    Log.Warn("配置文件不存在:" + file);
                    return null;
                }
                using (var fs = File.OpenRead(file))
                {
                    return GetSerializer(type).Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                Log.Error(file + ":" + ex.Message + ex.InnerException?.Message);
            }
            return null;
        }
        public static T XmlRead<T>(string file, bool showError) where T : class
        {
            T ret = XmlRead(file, typeof(T)) as T;
            if (ret == null && showError)
            {
                Log.Error("无法读取" + file);
            }
            return ret;
        }
        public static bool XmlWrite(string file, object obj)
        {
            try
            {
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                using (var fs = File.Create(file))
                {
                    GetSerializer(obj.GetType()).Serialize(fs, obj);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(file + ":" + ex.Message + ex.InnerException?.Message);
            }
            return false;
        }
        public static string GetVersion(Assembly assembly)
        {
            return assembly.GetName().Version.ToString();
        }
        //------------------------------------------------
        // 把目录src拷贝到destDir下的同名目录
        //------------------------------------------------
        public static void CopyDirectory(string src, string destDir)
        {
            string target = Path.Combine(destDir, Path.GetFileName(src.TrimEnd('/', '\\')));
            Directory.CreateDirectory(target);
            foreach (var f in Directory.GetFiles(src))
            {
                File.Copy(f, Path.Combine(target, Path.GetFileName(f)), true);
            }
            foreach (var d in Directory.GetDirectories(src))
            {
                CopyDirectory(d, target);
            }
        }
    }

    //------------------------------------------------
    // 数值转换: 非数字的文本为0或false
    //------------------------------------------------
    public static class AConvert
    {
        public static double ToDouble(object value)
        {
            if (value is IConvertible && !(value is string))
            {
                try
                {
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                }
                catch
                {
                    return 0;
                }
            }
            double ret;
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out ret) ? ret : 0;
        }
        public static int ToInt32(object value)
        {
            return (int)Math.Round(ToDouble(value));
        }
        public static bool ToBoolean(object value)
        {
            bool ret;
            if (value is string && bool.TryParse((string)value, out ret))
            {
                return ret;
            }
            return ToDouble(value) != 0;
        }
    }

    //------------------------------------------------
    // 主机对话框: 写到控制台后返回
    //------------------------------------------------
    public static class mMessageBox
    {
        public static void ShowWarning(string mesg)
        {
            Console.WriteLine("[警告] " + mesg);
        }
        public static void ShowInfo(string mesg)
        {
            Console.WriteLine("[提示] " + mesg);
        }
    }

    public static class SysParams
    {
        /// <summary>
        /// Root-relative folder of the default calibration.
        /// </summary>
        public static string DataCalibPath = "/Data/Calib";
    }

    //------------------------------------------------
    // 错误管理
    //------------------------------------------------
    public class ErrorHandler
    {
        private static ErrorHandler mSelf;
        private readonly List<ErrorCfg> _cfgs = new List<ErrorCfg>();
        private readonly HashSet<(uint, int)> _errors = new HashSet<(uint, int)>();

        public static ErrorHandler GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new ErrorHandler();
            }
            return mSelf;
        }
        public void AddErrorCfgList(List<ErrorCfg> cfgs)
        {
            lock (_errors)
            {
                _cfgs.AddRange(cfgs ?? new List<ErrorCfg>());
            }
        }
        public void UpdateError(uint moduleId, int errorId, bool on)
        {
            lock (_errors)
            {
                bool changed = on ? _errors.Add((moduleId, errorId)) : _errors.Remove((moduleId, errorId));
                if (changed)
                {
                    Log.Info(string.Format("错误 0x{0:X}-{1} {2}", moduleId, errorId, on ? "发生" : "清除"));
                }
            }
        }
    }

    //------------------------------------------------
    // 方法文件: MtdValues 的XML
    //------------------------------------------------
    public class MtdInterface
    {
        private static MtdInterface mSelf;
        public List<MtdItem> MtdItems = new List<MtdItem>();

        public static MtdInterface GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new MtdInterface();
            }
            return mSelf;
        }
        public void AddMtdItems(List<MtdItem> items)
        {
            MtdItems.AddRange(items ?? new List<MtdItem>());
        }
        public MtdValues Load(string file, bool showError)
        {
            return mConfig.XmlRead<MtdValues>(file, showError);
        }
        public MtdValues LoadFromName(string name)
        {
            MtdValues mtds = Load(mConfig.GetRootPath() + "/Methods/" + name + ".pm", true);
            if (mtds != null)
            {
                mtds.Path = "Methods/" + name + ".pm";
            }
            return mtds;
        }
        //------------------------------------------------
        // 第i个不同时间点上的所有步骤
        //------------------------------------------------
        public MtdValues GetMtdMoment(MtdValues mtds, int i)
        {
            MtdValues ret = new MtdValues();
            List<double> times = mtds.List.Select(a => a.Time).Distinct().OrderBy(a => a).ToList();
            if (i < times.Count)
            {
                ret.List = mtds.List.Where(a => a.Time == times[i]).ToList();
            }
            return ret;
        }
        public bool Save(string file, MtdValues mtds)
        {
            return mConfig.XmlWrite(file, mtds);
        }
    }

    //------------------------------------------------
    // 序列文件: Sequence 的XML
    //------------------------------------------------
    public class SeqInterface : ISeqService
    {
        private static SeqInterface mSelf;
        public Sequence CurSeq { get; set; }

        public static ISeqService GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new SeqInterface();
            }
            return mSelf;
        }
        public Sequence LoadFromName(string name)
        {
            return LoadFromName(name, false);
        }
        public Sequence LoadFromName(string name, bool showError)
        {
            if (!name.EndsWith(".seq"))
            {
                name += ".seq";
            }
            return mConfig.XmlRead<Sequence>(mConfig.GetRootPath() + "/Sequences/" + name, showError);
        }
        public RespMsg Apply(Sequence seq)
        {
            RespMsg msg = new RespMsg();
            foreach (var item in seq.List.Concat(seq.List2))
            {
                if (!File.Exists(mConfig.GetRootPath() + "/Methods/" + item.MtdName + ".pm"))
                {
                    msg.Info = "序列" + seq.Name + "的方法" + item.MtdName + "不存在";
                    return msg;
                }
            }
            CurSeq = seq;
            msg.Result = true;
            return msg;
        }
    }

    //------------------------------------------------
    // 原始数据: 每行 "时间,信号" (分钟)
    //------------------------------------------------
    public static class DataDefiner
    {
        public static DateValues File2DateValues(string file)
        {
            DateValues ret = new DateValues();
            try
            {
                foreach (var line in File.ReadAllLines(file))
                {
                    string[] strs = line.Split(',');
                    if (strs.Length >= 2)
                    {
                        ret.List.Add(new DateValue() { Time = AConvert.ToDouble(strs[0]), Value = AConvert.ToDouble(strs[1]) });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return ret;
        }
    }
}

/*
 * Tests the file steps: each test lays out files under the fixture root with Put, runs the steps
 * as one sequence through the shared fixture's Run, and checks the outcome from a sorted folder
 * listing (Names) or from file contents. All classes in the "plugin" collection share one root and
 * one plug-in, so each test uses its own subfolders under Data. Tests that write outside the root,
 * to the FTP user folder or to the desktop, use a random suffix and delete what they made in
 * finally, even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using PelteTor.Common;
using PelteTor.DataDef;
using Xunit;
using static PluginDeviceTester.Tests.PluginFixture;

namespace PluginDeviceTester.Tests
{
    /// <summary>
    /// [拷贝数据], [文件处理] and [文件上传] run through SysCtrl on files under the root.
    /// </summary>
    [Collection("plugin")]
    public class FileStepTests
    {
        /// <summary>
        /// Shared fixture handed in by xUnit for the "plugin" collection; the same instance serves
        /// every test class in it.
        /// </summary>
        private readonly PluginFixture _f;

        public FileStepTests(PluginFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// Writes text to a path relative to the root and creates any missing parent folders first.
        /// The content defaults to "1" when only the presence of the file matters. Returns the full
        /// path.
        /// </summary>
        private string Put(string rel, string text = "1")
        {
            string path = _f.Root + "/" + rel;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private string[] Names(string rel)
        {
            // Gives the names of the files and folders directly under rel, sorted so that
            // assertions do not depend on the file system's enumeration order. Throws if the
            // folder does not exist.
            return Directory.GetFileSystemEntries(_f.Root + "/" + rel).Select(Path.GetFileName).OrderBy(a => a).ToArray();
        }

        [Fact]
        public void FileSteps_FromSequence_CopyDealAndUpload()
        {
            // Each run folder's raw.txt holds the run's own name, so reading a copied file later
            // shows which run it came from.
            foreach (var run in new[] { "a.data", "b.data", "c.data" })
            {
                Put("Data/runs/" + run + "/raw.txt", run);
            }
            // The keep folder is made up front as the target of the [文件处理] step below.
            Directory.CreateDirectory(_f.Root + "/Data/keep");
            // Eight hex characters of a new GUID keep this test's upload folder apart from others
            // in the shared FTP folder.
            string ftpDir = "c-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                // The three steps run in order and each uses the output of the one before: the
                // copy fills Data/out, the deal step and the upload then read files from it. The
                // expected listing is a.data and b.data, the first two of the three sorted runs.
                RUNState state = _f.Run("文件", Step(0, "[拷贝数据]", "Data/runs", "Data/out,0,2"),
                    Step(1, "[文件处理]", "Data/out/a.data/raw.txt", "2,Data/keep"),
                    Step(2, "[文件上传]", "Data/out/b.data/raw.txt", ftpDir));
                Assert.Equal(RUNState.Idle, state);
                Assert.Equal(new[] { "a.data", "b.data" }, Names("Data/out"));
                Assert.Equal("a.data", File.ReadAllText(_f.Root + "/Data/keep/raw.txt"));
                // The upload is checked by reading the FTP user's folder directly, so the FTP
                // server is expected to store files on this same machine.
                Assert.Equal("b.data", File.ReadAllText("/srv/ftp/ftpuser/" + ftpDir + "/raw.txt"));
            }
            finally
            {
                if (Directory.Exists("/srv/ftp/ftpuser/" + ftpDir))
                {
                    Directory.Delete("/srv/ftp/ftpuser/" + ftpDir, true);
                }
            }
        }

        [Fact]
        public void CopyData_NegativeIndexWithNewName_KeepsLastRunUnderIt()
        {
            foreach (var run in new[] { "s1", "s2", "s3" })
            {
                Put("Data/neg/" + run + "/" + run + ".txt");
            }
            // Source and target are given without the Data/ prefix, yet the result is read under
            // Data/negout, so the step is expected to resolve them there. Expected: one folder
            // named "last" that holds only s3.txt, which comes from the last of the three sorted
            // runs.
            Assert.Equal(RUNState.Idle, _f.Run("拷贝改名", Step(0, "[拷贝数据]", "neg", "negout,-2,5,last")));
            Assert.Equal(new[] { "last" }, Names("Data/negout"));
            Assert.Equal(new[] { "s3.txt" }, Names("Data/negout/last"));
        }

        [Fact]
        public void DealFile_Codes0And3_RenameFilesInFolder_OtherCodesDoNothing()
        {
            Put("Data/ren/aa.dat");
            Put("Data/ren/bb.dat");
            // The steps run in order on aa.dat and bb.dat: code 0 with p_ gives p_aa.dat and
            // p_bb.dat; code 3 replaces aa with cc, giving p_cc.dat; code 9 leaves p_bb.dat and
            // p_cc.dat as they are. Step 1 only finds "aa" because the prefix step keeps that text
            // in the name.
            Assert.Equal(RUNState.Idle, _f.Run("改名", Step(0, "[文件处理]", "Data/ren", "0,p_"),
                Step(1, "[文件处理]", "Data/ren", "3,aa,cc"), Step(2, "[文件处理]", "Data/ren", "9,bb")));
            Assert.Equal(new[] { "p_bb.dat", "p_cc.dat" }, Names("Data/ren"));
        }

        [Fact]
        public void DealFile_Code1_CopiesFolderToDesktop()
        {
            Put("Data/snap/r.txt", "snap");
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // With the default option GetFolderPath returns "" when the desktop folder does not
            // exist, so made records that the Create call on the next line is the one that makes
            // it.
            bool made = desktop == "";
            desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.Create);
            string suffix = "-c" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The step is expected to copy the folder to desktop/<DeviceSN><suffix>/snap; the GUID
            // suffix keeps the target unique for each run.
            string target = desktop + "/" + _f.Tester.Records.DeviceSN + suffix;
            try
            {
                Assert.Equal(RUNState.Idle, _f.Run("桌面", Step(0, "[文件处理]", "Data/snap", "1," + suffix)));
                Assert.Equal("snap", File.ReadAllText(target + "/snap/r.txt"));
            }
            finally
            {
                if (Directory.Exists(target))
                {
                    Directory.Delete(target, true);
                }
                // The desktop folder itself is removed only when this test created it.
                if (made)
                {
                    Directory.Delete(desktop);
                }
            }
        }

        [Fact]
        public void DealFile_Codes4And5_RoundPeaksAndCalibs()
        {
            Directory.CreateDirectory(_f.Root + "/Data/round");
            // Every peak gets the same five-decimal values, so the two rounding codes can be
            // checked against one known input.
            IntegPeak Peak() => new IntegPeak() { name = "甲烷", height = 1.23456, area = 2.34567, apexTime = 0.98765, rawCon = 4.56789 };
            IntegResult res = new IntegResult();
            res.List.Add(Peak());
            IntegCalibs cal = new IntegCalibs();
            cal.List.Add(Peak());
            // The files are written with mConfig.XmlWrite, and the step is expected to read them
            // back in that same XML form.
            Assert.True(mConfig.XmlWrite(_f.Root + "/Data/round/peaks.xml", res));
            Assert.True(mConfig.XmlWrite(_f.Root + "/Data/round/calib.xml", cal));
            // Code 4 with 2 rounds the peak file to two decimals: 2.34567 becomes 2.35 and 0.98765
            // becomes 0.99. Code 5 with 1 rounds the calib file to one decimal: 2.34567 becomes
            // 2.3 and 0.98765 becomes 1.0.
            Assert.Equal(RUNState.Idle, _f.Run("取整", Step(0, "[文件处理]", "Data/round/peaks.xml", "4,2"),
                Step(1, "[文件处理]", "Data/round/calib.xml", "5,1")));
            IntegPeak p = (mConfig.XmlRead(_f.Root + "/Data/round/peaks.xml", typeof(IntegResult)) as IntegResult).List[0];
            Assert.Equal(new[] { 1.23, 2.35, 0.99, 4.57 }, new[] { p.height, p.area, p.apexTime, p.rawCon });
            p = (mConfig.XmlRead(_f.Root + "/Data/round/calib.xml", typeof(IntegCalibs)) as IntegCalibs).List[0];
            Assert.Equal(new[] { 1.2, 2.3, 1.0, 4.6 }, new[] { p.height, p.area, p.apexTime, p.rawCon });
        }

        [Fact]
        public void CopyData_FromEmptyFolder_FailsStep()
        {
            Directory.CreateDirectory(_f.Root + "/Data/empty");
            // A copy from a folder that holds no runs is expected to end the run in Error, not to
            // finish with nothing copied.
            Assert.Equal(RUNState.Error, _f.Run("空目录", Step(0, "[拷贝数据]", "empty", "emptyout,-1,1")));
        }
    }
}

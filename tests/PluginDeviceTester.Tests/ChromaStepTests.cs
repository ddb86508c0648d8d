/*
 * Tests the chromatogram, baseline, noise and repeatability steps end to end. Each test writes
 * fake run folders under the shared fixture's root, then runs a short named sequence of steps
 * through the fixture. It then checks the final run state, the variables read back through Var and
 * the tester's records. Some tests also check rewritten calibration files or the commands a
 * ProChromInterface module recorded. Every test works in its own folder from NewDir, so runs
 * written by other tests in the same root never enter its results, and commands are compared only
 * after Chroma has cleared the module's list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PluginDeviceTester.Tests
{
    /// <summary>
    /// The chromatogram, baseline and repeatability steps run by SysCtrl on run folders written here.
    /// </summary>
    [Collection("plugin")]
    public class ChromaStepTests
    {
        /// <summary>
        /// Shared through the "plugin" collection, so every test here sees the same SysCtrl, root
        /// folder and variables, and xUnit runs the tests of one collection one at a time rather
        /// than in parallel.
        /// </summary>
        private readonly PluginFixture _f;

        public ChromaStepTests(PluginFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// Argument order is height, area, retention time, concentration; the calls below pass bare
        /// numbers in that order.
        /// </summary>
        private static IntegPeak P(string name, double height, double area, double time, double con)
        {
            return new IntegPeak() { name = name, height = height, area = area, apexTime = time, rawCon = con };
        }

        /// <summary>
        /// Writes run folder Data/dir/run.data: channel FID (file names left to the defaults), its
        /// peaks, its calibration (same peaks, curve R2 0.999) and 120 raw points at 0.01 min steps.
        /// </summary>
        private string WriteRun(string dir, string run, Func<int, double> raw, params IntegPeak[] peaks)
        {
            // The run folder itself ends in ".data", and the returned path with that suffix is
            // what the expected commands embed.
            string path = _f.Root + "/Data/" + dir + "/" + run + ".data";
            DataInfo info = new DataInfo();
            info.List.Add(new ChannelInfo() { Name = "FID", RawData = "FID.txt" });
            Assert.True(mConfig.XmlWrite(path + "/Info.xml", info));
            IntegResult result = new IntegResult();
            result.List.AddRange(peaks);
            Assert.True(mConfig.XmlWrite(path + "/FID_Peaks.xml", result));
            IntegCalibs calibs = new IntegCalibs();
            // The calibration holds the very same peak objects as the result, so a run's
            // calibrated values start out equal to its peaks.
            calibs.List.AddRange(peaks);
            calibs.Curve.AddRange(peaks.Select(p => new CalibCurve() { Name = p.name, R2 = 0.999 }));
            Assert.True(mConfig.XmlWrite(path + "/FID_Calibs.xml", calibs));
            // Invariant culture keeps "." as the decimal separator whatever the machine locale;
            // times run from 0.00 to 1.19 min and each value is raw(i) to three decimals.
            File.WriteAllLines(path + "/FID.txt", Enumerable.Range(0, 120).Select(i => (i / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + "," + raw(i).ToString("0.000", CultureInfo.InvariantCulture)));
            return path;
        }

        private static string NewDir(string prefix)
        {
            // Format "N" gives 32 hex digits without hyphens; keeping eight, as in
            // "chrom-1a2b3c4d", keeps folders distinct between tests and between runs of the
            // suite.
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private ProChromInterface Chroma()
        {
            // Takes the last module of this type; clearing its list drops commands sent by earlier
            // tests, so assertions see only this test's commands.
            ProChromInterface chroma = _f.SysCtrl.Modules.OfType<ProChromInterface>().Last();
            chroma.SentCmds.Clear();
            return chroma;
        }

        //------------------------------------------------
        // 色谱处理
        //------------------------------------------------
        [Fact]
        public void Chromatograms_FromSequence_UpdateTablesAndCommandLink()
        {
            string dir = NewDir("chrom");
            string r0 = WriteRun(dir, "r0", i => i * 0.1, P("A", 10, 500, 2.0, 1));
            string r1 = WriteRun(dir, "r1", i => i * 0.1, P("A", 20, 98, 2.10, 1), P("小峰", 0.5, 1, 3.0, 0));
            string r2 = WriteRun(dir, "r2", i => i * 0.1, P("A", 24, 102, 2.14, 1), P("小峰", 0.5, 1, 3.0, 0));
            DataInfo calibInfo = new DataInfo();
            calibInfo.List.Add(new ChannelInfo() { Name = "FID", IntegCalibs = "FID_Calibs.xml" });
            // The calibration table at DataCalibPath starts with A and B zeroed; its FID entry
            // names the file written just below, which the steps rewrite.
            Assert.True(mConfig.XmlWrite(_f.Root + SysParams.DataCalibPath + "/Info.xml", calibInfo));
            IntegCalibs table = new IntegCalibs();
            table.List.Add(P("A", 0, 0, 0, 1));
            table.List.Add(P("B", 0, 0, 0, 1));
            Assert.True(mConfig.XmlWrite(_f.Root + SysParams.DataCalibPath + "/FID_Calibs.xml", table));
            ProChromInterface chroma = Chroma();

            // Step 2 sets the A area of the newest run (-1, here r2) to the expression 12*4, which
            // steps 3 and 5 then read back as 48.
            RUNState state = _f.Run("图谱", PluginFixture.Step(0, "[修正图谱]", dir, dir + "/r2.data,0,1,5,0.1,2"),
                PluginFixture.Step(1, "[修正默认积分表]", "0", "B,保留时间,3.5"),
                PluginFixture.Step(2, "[设置标定信息]", dir, "-1,0,A,峰面积,12*4"),
                PluginFixture.Step(3, "[获取标定信息]", dir, "-1,0,A,峰面积,标定面积"),
                PluginFixture.Step(4, "[获取标定信息]", dir, "-1,0,A,R2,标定R2"),
                PluginFixture.Step(5, "[检查图谱标定]", dir + "/r2.data", "0,A,峰面积,40,50,EPC读数,1"),
                PluginFixture.Step(6, "[检查图谱结果]", dir, "0,A,保留时间,2.0,2.2,图谱保留时间"),
                PluginFixture.Step(7, "[获取信号数据]", dir, "1,0.5,1.5,0,信号均值"),
                PluginFixture.Step(8, "[保存图谱]", dir, "0,0,0,Data/Out/" + dir + ",1,2,3,4,5"),
                PluginFixture.Step(9, "[应用校正表]", "", dir));

            // Idle is the state SysCtrl reaches after Finish, so it means every step succeeded; a
            // failing step leaves Error instead.
            Assert.Equal(RUNState.Idle, state);
            IntegCalibs written = mConfig.XmlRead(_f.Root + SysParams.DataCalibPath + "/FID_Calibs.xml", typeof(IntegCalibs)) as IntegCalibs;
            // 100, 2.12 and 22 are the means of r1 and r2 (98 and 102, 2.10 and 2.14, 20 and 24);
            // with r0's 500, 2.0 and 10 counted they would differ, so r0 does not enter the table.
            Assert.Equal(100, written.List[0].area, 6);
            Assert.Equal(2.12, written.List[0].apexTime, 6);
            Assert.Equal(22, written.List[0].height, 6);
            // B only gets the retention time set by step 1.
            Assert.Equal(3.5, written.List[1].apexTime);
            Assert.Equal("48.0000", _f.Var("标定面积"));
            Assert.Equal("0.9990", _f.Var("标定R2"));
            // 48 lies inside the 40 to 50 window of step 5, and the record keeps it as its second
            // parameter.
            Assert.Equal(48.0, _f.Tester.Records.Lists.First(a => a.Name == "EPC读数").Params[1].Value);
            // 2.14 is r2's A retention time, inside the 2.0 to 2.2 window of step 6.
            Assert.Equal("2.14", _f.Var("图谱保留时间"));
            // The ramp i*0.1 stops at 1.19 min, so the window's upper bound of 1.5 lies past the
            // data.
            Assert.Equal("8.500", _f.Var("信号均值"));
            string calib = _f.Root + SysParams.DataCalibPath;
            // Runs are read newest first at the start and oldest first at the end; CMssDP gets
            // r2's path without ".data", and step 8's relative output folder arrives joined to the
            // root.
            Assert.Equal(new List<string>()
            {
                "INssRD " + calib + "," + r2, "INssRD " + calib + "," + r1, "INssRD " + calib + "," + r0,
                "CMssDP " + r2.Replace(".data", ""),
                "CMssPA " + r2, "CMssSP R,0,1,2,3,4,5", "CMssSP S,0," + _f.Root + "/Data/Out/" + dir,
                "INssRD " + calib + "," + r0, "INssRD " + calib + "," + r1, "INssRD " + calib + "," + r2,
            }, chroma.SentCmds);
        }

        /// <summary>
        /// With three runs, -1 is r2, -3 is r0 and -4 points before the first run.
        /// </summary>
        [Fact]
        public void GetChromaData_NegativeIndex_CountsFromNewestAndTooNegativeFails()
        {
            string dir = NewDir("index");
            WriteRun(dir, "r0", i => 0, P("A", 10, 1, 1, 1));
            WriteRun(dir, "r1", i => 0, P("A", 11, 1, 1, 1));
            WriteRun(dir, "r2", i => 0, P("A", 12, 1, 1, 1));
            Assert.Equal(RUNState.Idle, _f.Run("负序号", PluginFixture.Step(0, "[获取图谱信息]", dir, "-1,0,A,峰高,最新峰高"),
                PluginFixture.Step(1, "[获取图谱信息]", dir, "-3,0,A,峰高,最早峰高")));
            Assert.Equal("12.000", _f.Var("最新峰高"));
            Assert.Equal("10.000", _f.Var("最早峰高"));
            Assert.Equal(RUNState.Error, _f.Run("负序号过小", PluginFixture.Step(0, "[获取图谱信息]", dir, "-4,0,A,峰高,过小峰高")));
            // A failed step sets no variable, so Var gives null.
            Assert.Null(_f.Var("过小峰高"));
        }

        [Fact]
        public void SaveChroma_EmptyFolder_FailsWithNoCommand()
        {
            // The folder exists but holds no run.
            string dir = NewDir("empty");
            Directory.CreateDirectory(_f.Root + "/Data/" + dir);
            ProChromInterface chroma = Chroma();
            Assert.Equal(RUNState.Error, _f.Run("空目录", PluginFixture.Step(0, "[保存图谱]", dir, "0,0,0,Data/Out/" + dir + ",1,2,3,4,5")));
            // No command is sent when the folder has no run to save.
            Assert.Empty(chroma.SentCmds);
        }

        //------------------------------------------------
        // 基线与重复性
        //------------------------------------------------
        [Fact]
        public void Baseline_FromSequence_StoresSmallestNoiseAndDriftAndDutyCycle()
        {
            string dir = NewDir("base");
            WriteRun(dir, "r0", i => i * 0.05, P("A", 1, 1, 1, 1));
            WriteRun(dir, "r1", i => i * 0.1, P("A", 1, 1, 1, 1));

            // Step 2 reads no run folder; its first argument names the record that is checked
            // further down.
            RUNState state = _f.Run("基线", PluginFixture.Step(0, "[检查基线噪声]", dir, "2,3,1,0,基线噪声"),
                PluginFixture.Step(1, "[检查基线漂移]", dir, "2,0.2,0.8,0,基线漂移"),
                PluginFixture.Step(2, "[检查EPC占空比]", "EPC占空比", "50"));

            Assert.Equal(RUNState.Idle, state);
            // Both runs are read, index 0 too: the smaller ramp gives 0.05*18*0.8 and 0.05*58.
            Assert.Equal("0.720", _f.Var("基线噪声"));
            Assert.Equal("2.900", _f.Var("基线漂移"));
            Assert.Equal("进样口EPC:35.5,检测器EPC:42", _f.Tester.Records.Lists.First(a => a.Name == "EPC占空比").Params[0].Value);
            // With a limit of 50, both readings 35.5 and 42 pass; with 40, the detector's 42 is
            // over the limit, so the run ends in Error.
            Assert.Equal(RUNState.Error, _f.Run("占空比超限", PluginFixture.Step(0, "[检查EPC占空比]", "EPC占空比", "40")));
        }

        [Fact]
        public void CheckNoise_SpreadOfClosedWindowsOnly()
        {
            // Blocks of 60 points (interval 3); points 1-19 feed the window, point 20 closes it,
            // point 0 and points 21-59 are left out.
            string dir = NewDir("noise");
            // Block two (points 60 to 119) swings only between 0 and 0.5 over points 61 to 79, and
            // block one swings between 0 and 1; the 50 and 100 points would widen any window that
            // counted them.
            WriteRun(dir, "r0", i => i % 60 == 0 ? 50 : i % 60 >= 20 ? 100 : i % 2 * (i < 60 ? 1.0 : 0.5), P("A", 1, 1, 1, 1));
            Assert.Equal(RUNState.Idle, _f.Run("噪声窗口", PluginFixture.Step(0, "[检查基线噪声]", dir, "1,3,1,0,窗口噪声")));
            // 0.400 is block two's spread of 0.5 times the same 0.8 factor as in the baseline
            // test, since that block gives the smaller of the two windows.
            Assert.Equal("0.400", _f.Var("窗口噪声"));
        }

        /// <summary>
        /// Four runs: r0 (index 0) is never read, r1 only when three or more are asked for.
        /// </summary>
        private string WriteRepeatRuns()
        {
            string dir = NewDir("repeat");
            // The outliers show which runs are read: r0's concentration of 100 and r1's area of
            // 1000 would swamp any result that included them.
            double[] cons = { 100, 9, 10, 11 };
            double[] areas = { 1, 1000, 90, 110 };
            double[] ch4 = { 9, 1.0, 1.2, 1.4 };
            for (int i = 0; i < 4; i++)
            {
                WriteRun(dir, "r" + i, a => 0, P("N2", 5, areas[i], 1, cons[i]), P("CH4", 5, 1, 2, ch4[i]));
            }
            return dir;
        }

        [Fact]
        public void CheckRSDAndLimit_SampleDeviationSkippingRunZero()
        {
            string dir = WriteRepeatRuns();
            Assert.Equal(RUNState.Idle, _f.Run("重复性", PluginFixture.Step(0, "[检查重复性]", dir, "0,N2,4,浓度RSD"),
                PluginFixture.Step(1, "[检查检出限]", dir, "0,CH4,3,检出限")));
            // Asking for four runs gives r1 to r3 only; their concentrations 9, 10 and 11 have
            // mean 10 and sample SD 1, so the RSD is 10%.
            Assert.Equal("10.0000", _f.Var("浓度RSD"));
            // The three runs asked for are r1 to r3, with CH4 concentrations 1.0, 1.2 and 1.4.
            Assert.Equal("0.6286", _f.Var("检出限"));
        }

        [Fact]
        public void CheckRSD_FiveFields_ThirdNamesTheValueOfNewestRuns()
        {
            string dir = WriteRepeatRuns();
            Assert.Equal(RUNState.Idle, _f.Run("面积重复性", PluginFixture.Step(0, "[检查重复性]", dir, "0,N2,峰面积,2,面积RSD")));
            // Areas 110 and 90 of r3 and r2: sample SD 14.142 of mean 100.
            Assert.Equal("14.1421", _f.Var("面积RSD"));
        }

        [Fact]
        public void CheckRSD_UnknownPeak_Fails()
        {
            string dir = WriteRepeatRuns();
            // A peak name found in no run fails the step and leaves the variable unset.
            Assert.Equal(RUNState.Error, _f.Run("未知峰", PluginFixture.Step(0, "[检查重复性]", dir, "0,无此峰,3,未知峰RSD")));
            Assert.Null(_f.Var("未知峰RSD"));
        }
    }
}

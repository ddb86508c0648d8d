/*
 * Tests the serial steps against a pseudo-terminal pair from socat. xUnit builds a new instance
 * for each test, so each test gets its own pair in a new temp folder. The plug-in opens ttyA; the
 * test plays the device on ttyB through Answer, which opens its end before the run starts so
 * nothing sent is lost. Dispose closes the plug-in's port with a direct [串口关闭] step, then kills
 * socat.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using PelteTor.DataDef;
using Xunit;
using static PluginDeviceTester.Tests.PluginFixture;

namespace PluginDeviceTester.Tests
{
    /// <summary>
    /// The [串口…] steps run through SysCtrl on a pty pair made by socat; the test answers at the far end.
    /// </summary>
    [Collection("plugin")]
    public class SerialStepTests : IDisposable
    {
        private readonly PluginFixture _f;
        private readonly Process _socat;
        private readonly string _a;
        private readonly string _b;

        public SerialStepTests(PluginFixture f)
        {
            _f = f;
            string dir = NewRoot();
            _a = dir + "/ttyA";
            _b = dir + "/ttyB";
            // Raw mode with echo off passes bytes through unchanged and does not send the
            // plug-in's writes back to it.
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={_a} pty,raw,echo=0,link={_b}");
            // Waits at most about 5 s, 50 polls of 100 ms, for both links; if they never appear it
            // goes on, and the test fails later.
            for (int i = 0; i < 50 && !(File.Exists(_a) && File.Exists(_b)); i++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // SetMtdValue runs the close step outside any sequence, so a port left open by a
            // failed run is closed too.
            _f.Tester.SetMtdValue(Step(0, "[串口关闭]", _a, ""));
            _socat.Kill();
            _socat.WaitForExit();
        }

        /// <summary>
        /// The far end, open before the run: reads one line and writes its answer back, for each
        /// answer; gives the lines read, joined by ','.
        /// </summary>
        private Task<string> Answer(params string[] answers)
        {
            // ReadLine throws after 10 s without a newline, which fails the task and shows up when
            // the test reads its result.
            var port = new SerialPort(_b) { ReadTimeout = 10000 };
            port.Open();
            return Task.Run(() =>
            {
                using (port)
                {
                    // One line is read for each answer, so the number of answers passed in fixes
                    // how many sends are expected.
                    string[] lines = new string[answers.Length];
                    for (int i = 0; i < answers.Length; i++)
                    {
                        lines[i] = port.ReadLine();
                        port.Write(answers[i]);
                    }
                    Thread.Sleep(500);
                    return string.Join(",", lines);
                }
            });
        }

        private RUNState Exchange(string name, string send, string expect)
        {
            // Opens at fixed line settings, sends, reads, compares with expect and closes, all in
            // one run; the result is the run's end state.
            return _f.Run(name, Step(0, "[串口打开]", _a, "115200,None,8,One"), Step(1, "[串口发送]", _a, send),
                Step(2, "[串口读取]", _a, "5"), Step(3, "[串口数据对比]", _a, expect), Step(4, "[串口关闭]", _a, ""));
        }

        [Fact]
        public void SerialSteps_FromSequence_SendReadCompareClose()
        {
            Task<string> far = Answer("PONG\n");
            Assert.Equal(RUNState.Idle, Exchange("串口", "PING", "PONG"));
            // Because ReadLine strips the newline, "PING" means the send step is expected to end
            // its text with one.
            Assert.Equal("PING", far.Result);
        }

        [Fact]
        public void SerialRead_TwiceBeforeClose_ComparesTheLaterRead()
        {
            // Expects the compare after the second read to match TWO, so it checks only the latest
            // read, not all text read so far.
            Task<string> far = Answer("ONE\n", "TWO\n");
            Assert.Equal(RUNState.Idle, _f.Run("串口两次", Step(0, "[串口打开]", _a, "115200,None,8,One"),
                Step(1, "[串口发送]", _a, "A"), Step(2, "[串口读取]", _a, "5"), Step(3, "[串口数据对比]", _a, "ONE"),
                Step(4, "[串口发送]", _a, "B"), Step(5, "[串口读取]", _a, "5"), Step(6, "[串口数据对比]", _a, "TWO"),
                Step(7, "[串口关闭]", _a, "")));
            Assert.Equal("A,B", far.Result);
        }

        [Fact]
        public void SerialCompare_Mismatch_FailsStep()
        {
            Task<string> far = Answer("OK 123\n");
            // The answer "OK 123" starts with "OK 12" but must still fail, so the comparison takes
            // the whole text, not a prefix.
            Assert.Equal(RUNState.Error, Exchange("串口全等", "Q", "OK 12"));
            // Waits until the far end has read, answered and closed its port before the test ends.
            far.Wait();
        }

        [Fact]
        public void SerialOpen_UnknownPort_FailsStep()
        {
            // A device path that does not exist is expected to make the open step fail the run.
            Assert.Equal(RUNState.Error, _f.Run("无串口", Step(0, "[串口打开]", _a + "-none", "")));
        }
    }
}

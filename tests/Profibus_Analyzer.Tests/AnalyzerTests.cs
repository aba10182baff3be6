/*
 * Runs the application's Program and the wrapper against the Device server on loopback port 60010.
 * Program's non-public Main, its fields and check_data are reached through reflection. Console
 * input and output are redirected so the tests can feed adapter choices and inspect the printed
 * text. Each test that needs a device starts one and stops its listener when done.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using AnalyzerDevice;
using Profibus_Analyzer_Application;
using Profibus_Analyzer_Protocol_Wrapper;
using Xunit;

namespace Profibus_Analyzer.Tests
{
    // One class, so the tests run one at a time: they share port 60010, the console and PA_MAN_ADDR.
    public class AnalyzerTests
    {
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;

        public AnalyzerTests()
        {
            Environment.SetEnvironmentVariable("PA_MAN_ADDR", "127.0.0.1");
        }

        static TcpListener Start_device()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 60010);
            // Started before the serving thread begins, so a connect right after this returns is
            // queued rather than refused.
            listener.Start();
            new Thread(() => new Device().Serve(listener)) { IsBackground = true }.Start();
            return listener;
        }

        static string Run_main(string input)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try
            {
                // Main must be non-public and static to be found with these flags; an exception
                // from it arrives wrapped in TargetInvocationException, and the finally still
                // restores the console.
                typeof(Program).GetMethod("Main", Hidden).Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void Main_runs_the_whole_sequence_against_the_device()
        {
            string output;
            // Disposing the listener stops it, which ends Serve's accept loop.
            using (Start_device())
                output = Run_main("0\n");

            Assert.Contains("initialization test...success!", output);
            Assert.Equal(2, Regex.Matches(output, "start test\\.\\.\\.success!").Count);
            Assert.Equal(2, Regex.Matches(output, "stop test\\.\\.\\.success!").Count);
            Assert.Contains("deinitialization test...success!", output);
            // Expects 22 frames to be reported, each one checked OK.
            Assert.Equal(22, Regex.Matches(output, "Size-> ").Count);
            Assert.Equal(22, Regex.Matches(output, "Check -> OK").Count);
            Assert.Contains("Data from DP1 channel... ok!", output);
            Assert.Contains("Data from DP2 channel... ok!", output);
            // The device's INFO versions H1203, F0107 and G0002 are expected back with a dot after
            // each version's second digit.
            Assert.Contains("HW: H12.03\nFW: F01.07\nFW: G00.02\nKernel: 4.19-analyzer", output);
            Assert.Contains("Baudrate DP1: 1500000\nBaudrate DP2: 1500000\nBaudrate PA: 31250", output);
            Assert.Contains("DP1 running: False\nDP2 running: False", output);
            // These are the wrapper's trace lines from Channel_command, expected in Main's output.
            Assert.Contains("START PA_CHANNEL_DP1: OK\nSTART PA_CHANNEL_DP2: OK\nSTOP PA_CHANNEL_DP1: OK\nSTOP PA_CHANNEL_DP2: OK", output);
        }

        [Fact]
        public void Main_stops_when_no_device_answers()
        {
            // No listener is started, so the connect to port 60010 is refused and Init fails.
            string output = Run_main("0\n");

            Assert.EndsWith("Init failed, terminate!\n", output);
            Assert.DoesNotContain("Select adapter", output);
        }

        [Fact]
        public void Main_asks_again_for_an_adapter_that_is_not_there()
        {
            string output;
            using (Start_device())
                output = Run_main("x\n99\n0\n");

            Assert.Equal(3, Regex.Matches(output, "Select adapter number: ").Count);
            Assert.Contains("Data from DP1 channel... ok!", output);
        }

        static bool Check(params byte[][] frames)
        {
            // Sets DP1's first_check and test_result back to true on each call, so each case
            // starts fresh; both arrays are Program's own, so setting their elements changes its
            // state.
            int ci = (int)pa_channel_wrapper_t.PA_CHANNEL_DP1;
            ((bool[])typeof(Program).GetField("first_check", Hidden).GetValue(null))[ci] = true;
            bool[] result = (bool[])typeof(Program).GetField("test_result", Hidden).GetValue(null);
            result[ci] = true;
            foreach (byte[] frame in frames)
                typeof(Program).GetMethod("check_data", Hidden).Invoke(null, new object[] { pa_channel_wrapper_t.PA_CHANNEL_DP1, frame.Length, frame });
            return result[ci];
        }

        [Fact]
        public void Check_data_follows_the_counter_within_and_across_frames()
        {
            TextWriter console = Console.Out;
            // Keeps whatever check_data prints out of the test output.
            Console.SetOut(TextWriter.Null);
            try
            {
                Assert.False(Check(new byte[] { 1, 2, 4 }));
                Assert.False(Check(new byte[] { 1, 2 }, new byte[] { 4, 5 }));
                // By these cases the counter wraps from 255 to 0: 255 followed by 1 fails, while
                // 253, 254, 255, 0 and then 1 pass, and so do 254, 255 and then 0, 1.
                Assert.False(Check(new byte[] { 255, 1 }));
                Assert.True(Check(new byte[] { 253, 254, 255, 0 }, new byte[] { 1 }));
                Assert.True(Check(new byte[] { 254, 255 }, new byte[] { 0, 1 }));
                Assert.False(Check(new byte[] { 254, 255 }, new byte[] { 1 }));
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void Wrapper_refuses_what_the_device_refuses_and_tells_why()
        {
            using (Start_device())
            {
                ProfibusAnalyzer e = new ProfibusAnalyzer();
                pa_address_wrapper_t address = new pa_address_wrapper_t();
                address.Init();
                // man_addr stays zeroed; the host comes from PA_MAN_ADDR, set in the constructor.
                address.man_port = 60010;
                string error = "";
                byte data = 0;
                int len = 0;

                Assert.True(e.Init(address));
                // Expects fewer than 100 adapters; the index is checked before anything else.
                Assert.False(e.Set_adapter(99));
                e.Get_last_err(ref error);
                Assert.Equal("No network adapter 99", error);

                // Adapter 0 must have an IPv4 address that can reach the device on loopback.
                Assert.True(e.Set_adapter(0));
                Assert.True(e.Start_channel(pa_channel_wrapper_t.PA_CHANNEL_DP1));
                Assert.False(e.Start_channel(pa_channel_wrapper_t.PA_CHANNEL_DP1));
                e.Get_last_err(ref error);
                Assert.Equal("channel already running", error);

                Assert.False(e.Stop_channel(pa_channel_wrapper_t.PA_CHANNEL_DP2));
                // DP2 was never started, so the device answers "OK 0" and the call returns false
                // without touching last_err.
                Assert.False(e.Channel_data_available(pa_channel_wrapper_t.PA_CHANNEL_DP2));
                // The last_err checked below comes from this DATA refusal, which overwrote the one
                // from the earlier STOP.
                Assert.False(e.Get_channel_data(pa_channel_wrapper_t.PA_CHANNEL_DP2, ref data, ref len));
                e.Get_last_err(ref error);
                Assert.Equal("channel not running", error);

                Assert.True(e.Deinit());
                // The first Deinit set the management link to null, so the second is refused.
                Assert.False(e.Deinit());
            }
        }
    }
}

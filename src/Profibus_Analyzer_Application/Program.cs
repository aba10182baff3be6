/*
 * Exercises a ProfibusAnalyzer device from the console, one step at a time, and prints a verdict
 * for each step. The steps are initialization with a fixed manager address, adapter choice,
 * starting and stopping channels, a data check, diagnostic queries and deinitialization. The data
 * check expects every received frame to hold a byte counter that wraps from 255 to 0, and it
 * checks continuity both within a frame and between frames. That check keeps its state in four
 * static per-channel arrays. pa_data_test resets these arrays, check_data updates them frame by
 * frame, and pa_data_test reads them afterwards for the summary.
 */
using System;
using Profibus_Analyzer_Protocol_Wrapper;
using System.Linq;

namespace Profibus_Analyzer_Application
{
    public class Program
    {
        /* HELPER VARIABLES DECLARATION */

        static byte[] prev_val = new byte[4];
        /// <summary>
        /// Set while a channel has not yet delivered a frame in the current test, so the first
        /// frame skips the cross-frame check.
        /// </summary>
        static bool[] first_check = new bool[4];
        /// <summary>
        /// Running byte total per channel. It is reset and added to, but not printed here.
        /// </summary>
        static ulong[] bytes_received = new ulong[4];
        /// <summary>
        /// Sticky per-channel verdict: it starts true and any failed check turns it false for the
        /// rest of the test.
        /// </summary>
        static bool[] test_result = new bool[4];


        /* SUBPROGRAMS DECLARATION */
        static bool pa_data_test(ProfibusAnalyzer e, bool dp_1_on, bool dp_2_on, bool pa_on)
        {
            int element_num = 0;
            // Receives one frame. The wrapper is handed a reference to element 0, and element_num
            // gets the count that check_data uses as the frame length.
            byte[] Data = new byte[16 * 1024];
            // Together with the post-decrement test below, this gives 11 rounds: the condition
            // sees the values 10 down to 0, and it fails only at -1.
            int count = 10;

            Console.WriteLine("Profibus_Analyzer data test...");

            // Resets the shared state before any frame is checked, so results from an earlier run
            // do not carry over. The indexes covered run from DP1's enum value up to 3.
            for (int i = (int)pa_channel_wrapper_t.PA_CHANNEL_DP1; i < 4; i++)
            {
                prev_val[i] = 0;
                first_check[i] = true;
                bytes_received[i] = 0;
                test_result[i] = true;
            }

            while (count-- >= 0)
            {
                if (dp_1_on)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Waiting for data DP 1...");

                    // Busy-waits with an empty body, polling until the channel reports data. There
                    // is no timeout, so a channel that never delivers stalls the test here.
                    do
                    {
                    }
                    while (!(e.Channel_data_available(pa_channel_wrapper_t.PA_CHANNEL_DP1)));
                    // One buffer is reused for all channels and rounds, so each frame is checked
                    // before the next read overwrites it.
                    e.Get_channel_data(pa_channel_wrapper_t.PA_CHANNEL_DP1, ref Data[0], ref element_num);

                    check_data(pa_channel_wrapper_t.PA_CHANNEL_DP1, element_num, Data);
                }

                if (dp_2_on)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Waiting for data DP 2...");

                    do
                    {
                    }
                    while (!(e.Channel_data_available(pa_channel_wrapper_t.PA_CHANNEL_DP2)));
                    e.Get_channel_data(pa_channel_wrapper_t.PA_CHANNEL_DP2, ref Data[0], ref element_num);

                    check_data(pa_channel_wrapper_t.PA_CHANNEL_DP2, element_num, Data);
                }

                if (pa_on)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Waiting for data PA...");

                    do
                    {
                    }
                    while (!(e.Channel_data_available(pa_channel_wrapper_t.PA_CHANNEL_PA)));
                    e.Get_channel_data(pa_channel_wrapper_t.PA_CHANNEL_PA, ref Data[0], ref element_num);

                    check_data(pa_channel_wrapper_t.PA_CHANNEL_PA, element_num, Data);
                }
            }

            Console.WriteLine();
            Console.WriteLine("Data Test results:");

            // Only enabled channels are reported, because the others were never read and still
            // hold the reset value true.
            if (dp_1_on)
            {
                Console.Write("Data from DP1 channel... ");
                if (test_result[(int)pa_channel_wrapper_t.PA_CHANNEL_DP1])
                    Console.WriteLine("ok!");
                else
                    Console.WriteLine("error!");
            }

            if (dp_2_on)
            {
                Console.Write("Data from DP2 channel... ");
                if (test_result[(int)pa_channel_wrapper_t.PA_CHANNEL_DP2])
                    Console.WriteLine("ok!");
                else
                    Console.WriteLine("error!");
            }

            if (pa_on)
            {
                Console.Write("Data from PA channel... ");
                if (test_result[(int)pa_channel_wrapper_t.PA_CHANNEL_PA])
                    Console.WriteLine("ok!");
                else
                    Console.WriteLine("error!");
            }

            // Returns true whatever the channel results were; the verdicts are given only through
            // the console output.
            return true;
        }

        /// <summary>
        /// Checks that buf[0..len-1] is a counter that goes up by one per byte and wraps 255 to 0.
        /// Unless this is the channel's first frame, it also checks that buf[0] follows the
        /// previous frame's last byte. It reads buf[len - 1], so it relies on len being at least 1.
        /// </summary>
        static void check_data(pa_channel_wrapper_t chan, int len, byte[] buf)
        {
            bool test_fail = false;

            int i;
            int ci = (int)chan;

            Console.WriteLine("Size-> " + len + "B!");
            // Adds the frame length to the running total. The len from the device is assumed not
            // negative, since a negative int cast to ulong would become a huge value.
            bytes_received[ci] = bytes_received[ci] + (ulong)len;

            if (first_check[ci])
            {
                first_check[ci] = false;
            }

            else
            {
                // The sum is computed as int, so a previous byte of 255 gives 256 rather than
                // wrapping, and needs this explicit case that expects 0. Example: prev 254 expects
                // buf[0] == 255, and prev 255 expects buf[0] == 0.
                if (prev_val[ci] + 1 == 256)
                {
                    if (buf[0] != 0)
                    {
                        Console.WriteLine("Check -> ERROR - first element does not follow the previous frame");
                        Console.WriteLine("Expected -> " + 0);
                        Console.WriteLine("Was -> " + buf[0]);
                        test_result[ci] = false;
                    }
                }
                else
                {
                    if (prev_val[ci] + 1 != buf[0])
                    {
                        Console.WriteLine("Check -> ERROR - first element does not follow the previous frame");
                        Console.WriteLine("Expected -> " + (prev_val[ci] + 1));
                        Console.WriteLine("Was -> " + buf[0]);
                        test_result[ci] = false;
                    }
                }
            }

            // Compares each byte with its successor, stopping at len - 2 so that i + 1 stays
            // inside the frame. The loop breaks at the first mismatch, so each frame reports at
            // most one in-frame error.
            for (i = 0; i < len - 1; i++)
            {
                if (buf[i] == 255)
                {
                    if (buf[i + 1] != 0)
                    {
                        test_fail = true;
                        test_result[ci] = false;
                        Console.WriteLine("Check -> ERROR at index " + i);
                        Console.WriteLine("Expected -> " + 0);
                        Console.WriteLine("Was -> " + buf[i + 1]);
                        break;
                    }
                }
                else
                {
                    if (buf[i] + 1 != buf[i + 1])
                    {
                        test_fail = true;
                        test_result[ci] = false;
                        Console.WriteLine("Check -> ERROR at index " + i);
                        Console.WriteLine("Expected -> " + (buf[i] + 1));
                        Console.WriteLine("Was -> " + buf[i + 1]);
                        break;
                    }
                }
            }

            // Saved after the scan whether or not the frame passed, so the next frame is checked
            // against what actually arrived.
            prev_val[ci] = buf[len - 1];

            // test_fail is set only by the in-frame scan above, so "Check -> OK" can still print
            // after a cross-frame error for the same frame.
            if (!test_fail)
                Console.WriteLine("Check -> OK");

            // This assigns a new zeroed array to the parameter only; the caller's buffer keeps its
            // contents.
            buf = Enumerable.Repeat((byte)0, len).ToArray();
        }


        /// <summary>
        /// Sets the manager address, mask and port, then calls Init. exp_succ only selects between
        /// the "success!" and "error!" message; the method returns the device's real result, which
        /// Main uses to decide whether to go on.
        /// </summary>
        static bool pa_init(ProfibusAnalyzer e, bool exp_succ)
        {
            Console.Write("Profibus_Analyzer initialization test...");

            bool ret;

            pa_address_wrapper_t Address = new pa_address_wrapper_t();

            Address.Init();
            Address.man_addr[0] = 192; Address.man_addr[1] = 168;
            Address.man_addr[2] = 0; Address.man_addr[3] = 1;
            Address.man_mask[0] = 255; Address.man_mask[1] = 255;
            Address.man_mask[2] = 255; Address.man_mask[3] = 0;
            Address.man_port = 60010;

            ret = e.Init(Address);

            if (ret == exp_succ)
                Console.WriteLine("success!");
            else
                Console.WriteLine("error!");

            Console.WriteLine("");
            Console.WriteLine("");

            return ret;
        }

        static bool pa_deinit(ProfibusAnalyzer e, bool exp_succ)
        {
            Console.Write("Profibus_Analyzer deinitialization test...");

            bool ret = e.Deinit();

            if (ret == exp_succ)
                Console.WriteLine("success!");
            else
                Console.WriteLine("error!");

            Console.WriteLine("");
            Console.WriteLine("");

            return ret;
        }

        /// <summary>
        /// Fills 16 initialized adapter slots from the device, lists them, then asks the user for
        /// an index until Set_adapter accepts it. It returns false only when the device reports no
        /// adapter list, which makes Main skip the data test.
        /// </summary>
        static bool pa_configure(ProfibusAnalyzer e, bool exp_succ)
        {
            bool ret = true;
            string NIndex;

            Console.Write("Obtaining list of network adapters...");
            nwk_adapter_managed_list_t[] Adapters = new nwk_adapter_managed_list_t[16];
            for (int i = 0; i < 16; i++)
            {
                Adapters[i] = new nwk_adapter_managed_list_t();
                Adapters[i].Init();
            }

            ret = e.Get_adapter_list(Adapters, 16);
            if (!ret)
            {
                Console.WriteLine("Empty...");
                return false;
            }

            // The list stops at the first slot that is not valid, so only the leading run of valid
            // slots is shown. The printed number is the array index that Set_adapter receives.
            for (int i = 0; i < 16; i++)
            {
                if (Adapters[i].valid)
                {
                    Console.WriteLine("" + i + ") " + Adapters[i].name);
                    Console.WriteLine(Adapters[i].desc);
                }
                else
                    break;
            }

            // Repeats until the device accepts the chosen index; a non-numeric choice is asked for
            // again. A null line, which happens at end of input, counts as 0.
            do
            {
                Console.WriteLine("Select adapter number: ");
                NIndex = Console.ReadLine();

                int NIndex_conv = 0;

                ret = (NIndex == null || int.TryParse(NIndex, out NIndex_conv)) && e.Set_adapter(NIndex_conv);
            } while (!ret);

            Console.WriteLine("");
            Console.WriteLine("");

            return ret;
        }

        /// <summary>
        /// Like pa_init, this compares the device result with exp_succ only to choose the message.
        /// The raw result is returned, and Main does not check it.
        /// </summary>
        static bool pa_start_channel(ProfibusAnalyzer e, pa_channel_wrapper_t chan, bool exp_succ)
        {
            Console.Write("Profibus_Analyzer start test...");

            bool ret = e.Start_channel(chan);

            if (ret == exp_succ)
                Console.WriteLine("success!");
            else
                Console.WriteLine("error!");

            Console.WriteLine("");
            Console.WriteLine("");

            return ret;
        }

        static bool pa_stop_channel(ProfibusAnalyzer e, pa_channel_wrapper_t chan, bool exp_succ)
        {
            Console.Write("Profibus_Analyzer stop test...");

            bool ret = e.Stop_channel(chan);

            if (ret == exp_succ)
                Console.WriteLine("success!");
            else
                Console.WriteLine("error!");

            Console.WriteLine("");
            Console.WriteLine("");

            return ret;
        }

        /// <summary>
        /// The trace text is printed only when Get_trace succeeds, with a Write call that adds no
        /// newline of its own.
        /// </summary>
        static bool pa_traces(ProfibusAnalyzer e)
        {
            bool ret;
            string traces = "";

            Console.Write("Profibus_Analyzer get traces...");

            ret = e.Get_trace(ref traces);

            if (ret)
            {
                Console.WriteLine("success!");
                Console.Write(traces);
            }
            else
                Console.WriteLine("error!");

            Console.WriteLine("");
            Console.WriteLine("");

            return ret;
        }

        /// <summary>
        /// Follows the same pattern as pa_traces, for the last error text.
        /// </summary>
        static bool pa_err(ProfibusAnalyzer e)
        {
            bool ret;
            string error = "";

            Console.Write("Profibus_Analyzer get last error...");

            ret = e.Get_last_err(ref error);

            if (ret)
            {
                Console.WriteLine("success!");
                Console.Write(error);
            }
            else
                Console.WriteLine("error!");

            Console.WriteLine("");
            Console.WriteLine("");

            return ret;
        }

        static bool pa_info(ProfibusAnalyzer e)
        {
            bool ret;
            // Created here and filled by Get_info through ref. Init is called on it before the
            // call.
            pa_info_wrapper_t info = new pa_info_wrapper_t();

            Console.Write("Profibus_Analyzer get info...");

            info.Init();
            ret = e.Get_info(ref info);

            if (ret)
            {
                Console.WriteLine("success!");
                // Once the first element is cast to char, the expression is string concatenation,
                // so that element prints as a character and the remaining elements append as their
                // numeric values.
                Console.WriteLine("HW: " + (char)info.hw_ver[0] + info.hw_ver[1] + info.hw_ver[2] + "." + info.hw_ver[3] + info.hw_ver[4]);
                Console.WriteLine("FW: " + (char)info.fw_ver[0] + info.fw_ver[1] + info.fw_ver[2] + "." + info.fw_ver[3] + info.fw_ver[4]);
                Console.WriteLine("FW: " + (char)info.fpga_ver[0] + info.fpga_ver[1] + info.fpga_ver[2] + "." + info.fpga_ver[3] + info.fpga_ver[4]);
                Console.WriteLine("Kernel: " + info.kern_ver);
            }
            else
                Console.WriteLine("error!");

            Console.WriteLine("");
            Console.WriteLine("");

            return ret;
        }

        static bool pa_status(ProfibusAnalyzer e)
        {
            bool ret;
            pa_status_wrapper_t status = new pa_status_wrapper_t();

            Console.Write("Profibus_Analyzer get status...");

            // Unlike pa_info, the status struct gets no Init call before it is passed to
            // Get_status.
            ret = e.Get_status(ref status);

            if (ret)
            {
                Console.WriteLine("success!");
                Console.WriteLine("Baudrate DP1: " + status.man_chan_dp1_baudrate);
                Console.WriteLine("Baudrate DP2: " + status.man_chan_dp2_baudrate);
                Console.WriteLine("Baudrate PA: " + status.man_chan_pa_baudrate);
                Console.WriteLine("Device status: " + status.man_device_ok.ToString());
                Console.WriteLine("DP1 status: " + status.man_chan_dp1_ok.ToString());
                Console.WriteLine("DP2 status: " + status.man_chan_dp2_ok.ToString());
                Console.WriteLine("PA status: " + status.man_chan_pa_ok.ToString());
                Console.WriteLine("DP1 running: " + status.man_chan_dp1_running.ToString());
                Console.WriteLine("DP2 running: " + status.man_chan_dp2_running.ToString());
                Console.WriteLine("PA running: " + status.man_chan_pa_running.ToString());
            }
            else
                Console.WriteLine("error!");

            Console.WriteLine("");
            Console.WriteLine("");

            return ret;
        }

        /// <summary>
        /// Runs the whole sequence once: init, adapter choice, start DP1 and DP2, data test on
        /// those two channels, stop, diagnostics, deinit. The data test runs only once an adapter is
        /// chosen; the results of the other steps after init are not checked, so later steps run
        /// even if an earlier one fails.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("**********************************************");
            Console.WriteLine("Test application for Profibus Analyzer Wrapper");
            Console.WriteLine("**********************************************");

            ProfibusAnalyzer PAObj = new ProfibusAnalyzer();
            bool ret;


            ret = pa_init(PAObj, true);

            if (!ret)
                Console.WriteLine("Init failed, terminate!");

            else
            {
                // The adapter result is kept in ret. The channel starts, stops and queries after
                // this run whether or not the adapter step worked.
                ret = pa_configure(PAObj, true);
                pa_start_channel(PAObj, pa_channel_wrapper_t.PA_CHANNEL_DP1, true);
                pa_start_channel(PAObj, pa_channel_wrapper_t.PA_CHANNEL_DP2, true);
                if (ret)
                    pa_data_test(PAObj, true, true, false);
                pa_stop_channel(PAObj, pa_channel_wrapper_t.PA_CHANNEL_DP1, true);
                pa_stop_channel(PAObj, pa_channel_wrapper_t.PA_CHANNEL_DP2, true);
                pa_traces(PAObj);
                pa_err(PAObj);
                pa_info(PAObj);
                pa_status(PAObj);
                pa_deinit(PAObj, true);
                // Waits for a key press before the program exits, but only on the path where init
                // succeeded.
                Console.Read();
            }
        }
    }
}

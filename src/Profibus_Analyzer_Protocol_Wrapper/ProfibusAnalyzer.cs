/*
 * Wraps the analyzer's line protocol over TCP. Init opens the management link, and Set_adapter
 * opens a second connection to the same device endpoint from the chosen adapter's IPv4 address.
 * The channel commands, Get_info and Get_status use the management link, while AVAIL and DATA use
 * the data link. Every request goes through Request, which writes one command line and reads one
 * answer line byte by byte, so a frame that follows a DATA answer is still unread when
 * Get_channel_data takes it. Failures store their reason through Fail, and the trace gathers
 * connect, adapter and channel events from one Init to the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Profibus_Analyzer_Protocol_Wrapper
{
    /// <summary>
    /// Client of the analyzer device: a management link for the channel and device commands and a
    /// data link, bound to the chosen network adapter, for the frames. Every call returns true on
    /// success; on failure it returns false and keeps the reason for Get_last_err.
    /// </summary>
    public class ProfibusAnalyzer
    {
        /// <summary>
        /// Null before Init and after Deinit or a failed connect; Set_adapter and Deinit test it to
        /// tell whether Init succeeded.
        /// </summary>
        TcpClient man_link;
        /// <summary>
        /// Null until Set_adapter succeeds; a null link makes Request fail with "Not connected".
        /// </summary>
        TcpClient data_link;
        /// <summary>
        /// Overwritten by each Fail and never cleared on success, so after a later success it still
        /// holds the last failure's reason.
        /// </summary>
        string last_err = "";
        /// <summary>
        /// Cleared at the start of each Init but not by Deinit, so Get_trace still shows the
        /// "Disconnected" line afterwards.
        /// </summary>
        StringBuilder trace = new StringBuilder();

        public bool Init(pa_address_wrapper_t address)
        {
            // The setting PA_MAN_ADDR, when set, names the device's host in place of man_addr.
            string host = Environment.GetEnvironmentVariable("PA_MAN_ADDR");
            if (string.IsNullOrEmpty(host))
                host = new IPAddress(address.man_addr).ToString();

            trace.Clear();
            try
            {
                man_link = new TcpClient(AddressFamily.InterNetwork);
                man_link.Connect(host, address.man_port);
            }
            catch (SocketException ex)
            {
                man_link = null;
                return Fail(ex.Message);
            }

            trace.AppendLine("Connected to " + man_link.Client.RemoteEndPoint);
            return true;
        }

        public bool Get_adapter_list(nwk_adapter_managed_list_t[] list, int count)
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            // Fills at most as many entries as count, the array and the machine's adapters allow:
            // with count 8, a 5-entry array and 3 adapters, entries 0 to 2 are set and the rest
            // are left as they were.
            int n = Math.Min(Math.Min(count, list.Length), adapters.Length);

            for (int i = 0; i < n; i++)
            {
                list[i].valid = true;
                list[i].name = adapters[i].Name;
                list[i].desc = adapters[i].Description;
            }

            // Also false when count or the array is empty, even if adapters exist.
            return n > 0 || Fail("No network adapter");
        }

        public bool Set_adapter(int index)
        {
            // Indexes the same list Get_adapter_list reports, so an index taken from it names the
            // same adapter only while that list does not change in between.
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            if (index < 0 || index >= adapters.Length)
                return Fail("No network adapter " + index);
            if (man_link == null)
                return Fail("Not initialised");

            // Takes the first IPv4 unicast address, so an adapter with only IPv6 addresses is
            // refused.
            IPAddress local = adapters[index].GetIPProperties().UnicastAddresses
                .Select(a => a.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (local == null)
                return Fail("Adapter " + adapters[index].Name + " has no IPv4 address");

            TcpClient link = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                // Port 0 lets the system pick the local port; binding fixes the adapter the data
                // link leaves from, and it connects to the same endpoint as the management link.
                link.Client.Bind(new IPEndPoint(local, 0));
                link.Connect((IPEndPoint)man_link.Client.RemoteEndPoint);
            }
            catch (SocketException ex)
            {
                // The new socket is released on failure, and any earlier data link stays in use.
                link.Dispose();
                return Fail(ex.Message);
            }

            // The old data link is dropped only once the new one is connected.
            data_link?.Dispose();
            data_link = link;
            trace.AppendLine("Adapter " + adapters[index].Name + " bound, data link from " + local);
            return true;
        }

        public bool Start_channel(pa_channel_wrapper_t ch)
        {
            return Channel_command("START", ch);
        }

        public bool Stop_channel(pa_channel_wrapper_t ch)
        {
            return Channel_command("STOP", ch);
        }

        public bool Channel_data_available(pa_channel_wrapper_t ch)
        {
            string[] answer = Request(data_link, "AVAIL " + (int)ch);
            // False means either an "OK 0" answer or a failure; only a failure updates last_err.
            return answer != null && answer[1] == "1";
        }

        /// <summary>
        /// Reads one frame into the caller's buffer, starting at data, and sets len to its size.
        /// </summary>
        public bool Get_channel_data(pa_channel_wrapper_t ch, ref byte data, ref int len)
        {
            string[] answer = Request(data_link, "DATA " + (int)ch);
            if (answer == null)
                return false;

            // The answer's second word is the frame size in bytes.
            int n = int.Parse(answer[1]);
            try
            {
                // Writes n bytes starting at data with no bounds check, so the caller's buffer
                // must hold the whole frame; ReadExactly waits for all n bytes and throws
                // EndOfStreamException, an IOException, if the link ends first.
                data_link.GetStream().ReadExactly(MemoryMarshal.CreateSpan(ref data, n));
            }
            catch (IOException ex)
            {
                return Fail(ex.Message);
            }

            len = n;
            return true;
        }

        public bool Get_info(ref pa_info_wrapper_t info)
        {
            string[] answer = Request(man_link, "INFO");
            if (answer == null)
                return false;

            // Each array must already hold 5 bytes, as pa_info_wrapper_t.Init gives them.
            Version(answer[1], info.hw_ver);
            Version(answer[2], info.fw_ver);
            Version(answer[3], info.fpga_ver);
            // Every word from the fifth on is joined back with spaces, so a kernel version that
            // contains spaces survives the split.
            info.kern_ver = string.Join(" ", answer[4..]);
            return true;
        }

        public bool Get_status(ref pa_status_wrapper_t status)
        {
            string[] answer = Request(man_link, "STATUS");
            if (answer == null)
                return false;

            // The answer words come in a fixed order: three baud rates, then the device flag, the
            // three channel ok flags and the three running flags, where "1" means true.
            status.man_chan_dp1_baudrate = uint.Parse(answer[1]);
            status.man_chan_dp2_baudrate = uint.Parse(answer[2]);
            status.man_chan_pa_baudrate = uint.Parse(answer[3]);
            status.man_device_ok = answer[4] == "1";
            status.man_chan_dp1_ok = answer[5] == "1";
            status.man_chan_dp2_ok = answer[6] == "1";
            status.man_chan_pa_ok = answer[7] == "1";
            status.man_chan_dp1_running = answer[8] == "1";
            status.man_chan_dp2_running = answer[9] == "1";
            status.man_chan_pa_running = answer[10] == "1";
            return true;
        }

        public bool Get_trace(ref string text)
        {
            text = trace.ToString();
            return true;
        }

        public bool Get_last_err(ref string text)
        {
            text = last_err;
            return true;
        }

        public bool Deinit()
        {
            // A second Deinit therefore fails with "Not initialised".
            if (man_link == null)
                return Fail("Not initialised");

            man_link.Dispose();
            data_link?.Dispose();
            man_link = null;
            data_link = null;
            trace.AppendLine("Disconnected");
            return true;
        }

        bool Channel_command(string command, pa_channel_wrapper_t ch)
        {
            string[] answer = Request(man_link, command + " " + (int)ch);
            // The trace names the channel by its enum name, e.g. "START PA_CHANNEL_DP1: OK", while
            // the request carries its number, e.g. "START 1".
            trace.AppendLine(command + " " + ch + ": " + (answer != null ? "OK" : "ERR " + last_err));
            return answer != null;
        }

        /// <summary>
        /// Sends one request line and reads its answer line; returns the answer's words, "OK"
        /// first, or null after keeping the reason of an ERR answer or a link failure.
        /// </summary>
        string[] Request(TcpClient link, string command)
        {
            string answer;
            try
            {
                // A missing link takes the same path as a link failure, so callers get null and
                // the reason in last_err.
                if (link == null)
                    throw new IOException("Not connected");
                NetworkStream stream = link.GetStream();
                stream.Write(Encoding.ASCII.GetBytes(command + "\n"));

                StringBuilder line = new StringBuilder();
                int b;
                // Reading one byte at a time consumes nothing past the newline, which leaves the
                // frame bytes after a DATA answer on the stream for Get_channel_data; a buffering
                // reader could swallow them.
                while ((b = stream.ReadByte()) != '\n')
                {
                    if (b < 0)
                        throw new IOException("The device closed the link");
                    line.Append((char)b);
                }
                answer = line.ToString();
            }
            catch (IOException ex)
            {
                Fail(ex.Message);
                return null;
            }

            // Only "OK" alone or followed by a space counts as success; "OK" stays at index 0 of
            // the split, so values start at index 1.
            if (answer == "OK" || answer.StartsWith("OK "))
                return answer.Split(' ');

            // "ERR channel not running" leaves "channel not running"; an answer that is neither OK
            // nor ERR is kept whole as the reason.
            Fail(answer.StartsWith("ERR ") ? answer.Substring(4) : answer);
            return null;
        }

        /// <summary>
        /// Turns a version such as H1203 into its letter's code and the values of its four digits.
        /// </summary>
        static void Version(string text, byte[] ver)
        {
            // For "H1203" this gives ver = {(byte)'H', 1, 2, 0, 3}; text needs at least 5
            // characters and ver at least 5 bytes.
            ver[0] = (byte)text[0];
            for (int i = 1; i < 5; i++)
                ver[i] = (byte)(text[i] - '0');
        }

        bool Fail(string reason)
        {
            // Returning false lets callers write return Fail(...) or n > 0 || Fail(...).
            last_err = reason;
            return false;
        }
    }
}

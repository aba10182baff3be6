/*
 * Value types the wrapper fills and reads; a default struct leaves the array fields null, so the
 * structs that have them need Init before use.
 */
namespace Profibus_Analyzer_Protocol_Wrapper
{
    /// <summary>
    /// The analyzer's channels; the values travel in the protocol and index per-channel arrays of 4.
    /// </summary>
    public enum pa_channel_wrapper_t
    {
        PA_CHANNEL_DP1 = 1,
        PA_CHANNEL_DP2 = 2,
        PA_CHANNEL_PA = 3
    }

    public struct pa_address_wrapper_t
    {
        /// <summary>
        /// Read as an IPv4 address by ProfibusAnalyzer.Init unless PA_MAN_ADDR is set; the wrapper
        /// never reads man_mask.
        /// </summary>
        public byte[] man_addr;
        public byte[] man_mask;
        public ushort man_port;

        public void Init()
        {
            man_addr = new byte[4];
            man_mask = new byte[4];
        }
    }

    public struct nwk_adapter_managed_list_t
    {
        public bool valid;
        public string name;
        public string desc;

        public void Init()
        {
            valid = false;
            name = "";
            desc = "";
        }
    }

    public struct pa_info_wrapper_t
    {
        public byte[] hw_ver;
        public byte[] fw_ver;
        public byte[] fpga_ver;
        public string kern_ver;

        public void Init()
        {
            // 5 bytes each: the version letter's code and four digit values, in the layout
            // ProfibusAnalyzer.Version writes.
            hw_ver = new byte[5];
            fw_ver = new byte[5];
            fpga_ver = new byte[5];
        }
    }

    public struct pa_status_wrapper_t
    {
        public uint man_chan_dp1_baudrate;
        public uint man_chan_dp2_baudrate;
        public uint man_chan_pa_baudrate;
        public bool man_device_ok;
        public bool man_chan_dp1_ok;
        public bool man_chan_dp2_ok;
        public bool man_chan_pa_ok;
        public bool man_chan_dp1_running;
        public bool man_chan_dp2_running;
        public bool man_chan_pa_running;
    }
}

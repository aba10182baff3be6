// Stand-in for the Ethernet-connected Profibus analyzer device, which is hardware this machine does
// not have. It serves the device's line protocol on 127.0.0.1 (port 60010, or the first argument)
// over one shared device state, and its running channels deliver frames of counting bytes.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AnalyzerDevice
{
    public class Device
    {
        readonly bool[] running = new bool[4];
        readonly byte[] counter = new byte[4];
        readonly Random random = new Random();

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 60010);
            listener.Start();
            new Device().Serve(listener);
        }

        /// <summary>
        /// Serves every connection of the started listener on a thread of its own, until the
        /// listener is stopped.
        /// </summary>
        public void Serve(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Handle(client)) { IsBackground = true }.Start();
                }
            }
            // The listener was stopped, or was stopped before the first accept.
            catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException)
            {
            }
        }

        void Handle(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string line;
                try
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        byte[] frame = Array.Empty<byte>();
                        string answer;
                        lock (running)
                            answer = Answer(line.Split(' '), ref frame);
                        stream.Write(Encoding.ASCII.GetBytes(answer + "\n"));
                        stream.Write(frame);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        string Answer(string[] words, ref byte[] frame)
        {
            int n = 0;
            bool channel = words.Length == 2 && int.TryParse(words[1], out n) && n >= 1 && n <= 3;

            switch (words[0])
            {
                case "START" when channel:
                    if (running[n])
                        return "ERR channel already running";
                    running[n] = true;
                    counter[n] = 0;
                    return "OK";
                case "STOP" when channel:
                    if (!running[n])
                        return "ERR channel not running";
                    running[n] = false;
                    return "OK";
                case "AVAIL" when channel:
                    return running[n] ? "OK 1" : "OK 0";
                case "DATA" when channel:
                    if (!running[n])
                        return "ERR channel not running";
                    frame = new byte[random.Next(1, 245)];
                    for (int i = 0; i < frame.Length; i++)
                        frame[i] = counter[n]++;
                    return "OK " + frame.Length;
                case "START":
                case "STOP":
                case "AVAIL":
                case "DATA":
                    return "ERR unknown channel";
                case "INFO":
                    return "OK H1203 F0107 G0002 4.19-analyzer";
                case "STATUS":
                    return "OK 1500000 1500000 31250 1 1 1 1 " + Flag(1) + " " + Flag(2) + " " + Flag(3);
                default:
                    return "ERR unknown command";
            }
        }

        string Flag(int n)
        {
            return running[n] ? "1" : "0";
        }
    }
}

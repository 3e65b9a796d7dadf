// Stand-in for a Fatek PLC's Ethernet port: it answers the continuous reads 0x44 (discretes) and 0x46 (registers)
// from a memory of addresses and values, so that DeviceService can be run and tested without a PLC.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class FatekPlc
    {
        public Dictionary<string, int> Memory = new Dictionary<string, int>();
        private TcpListener listener;

        public FatekPlc(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public static void Main(string[] args)
        {
            FatekPlc plc = new FatekPlc(int.Parse(args[0]));
            for (int i = 1; i < args.Length; i++)
            {
                string[] pair = args[i].Split('=');
                plc.Memory[pair[0]] = int.Parse(pair[1]);
            }
            Console.WriteLine("Fatek PLC stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    string request = "";
                    int read;
                    while ((read = stream.ReadByte()) >= 0 && read != 0x03)
                    {
                        request += (char)read;
                    }
                    string body = request.Substring(0, request.Length - 2);
                    string command = body.Substring(3, 2);
                    string answer = body.Substring(0, 5);
                    // Only commands 44 and 46 are served here, and any other command gets error
                    // digit 4, whereas a real Fatek PLC accepts many more commands.
                    if (CheckSum(body) != request.Substring(body.Length) || (command != "44" && command != "46"))
                    {
                        answer += "4";
                    }
                    else
                    {
                        answer += "0";
                        int count = Convert.ToInt32(body.Substring(5, 2), 16);
                        string address = body.Substring(7);
                        string prefix = address.TrimEnd("0123456789".ToCharArray());
                        int start = int.Parse(address.Substring(prefix.Length));
                        for (int i = 0; i < count; i++)
                        {
                            int value;
                            Memory.TryGetValue(prefix + (start + i).ToString("D" + (address.Length - prefix.Length)), out value);
                            answer += command == "44" ? (value != 0 ? "1" : "0") : value.ToString("X4");
                        }
                    }
                    byte[] frame = Encoding.ASCII.GetBytes(answer + CheckSum(answer) + "\x03");
                    stream.Write(frame, 0, frame.Length);
                }
            }
        }

        private static string CheckSum(string text)
        {
            int sum = 0;
            foreach (char c in text)
            {
                sum += c;
            }
            return (sum & 0xFF).ToString("X2");
        }
    }
}

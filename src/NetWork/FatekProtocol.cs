/*
 * Performs one Fatek continuous read per call by opening a TCP connection, sending an ASCII frame
 * and collecting the reply up to ETX. It checks the reply's checksum and error digit, then slices
 * the data into one string per address and raises ReadSeriesDataComplete with that map. Any
 * failure, from connecting to parsing, is written to the error log instead, and the event is not
 * raised.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace DeviceService.NetWork
{
    public class FatekProtocol
    {
        public delegate void ReadSeriesDataEventArgs(object sender, Dictionary<string, string> pointValue);
        public event ReadSeriesDataEventArgs ReadSeriesDataComplete;

        public void ReadSeriesData(string IP, int Port, string StationNo, CommandCode Code, string Address, int Count)
        {
            try
            {
                // The frame is STX, the station, then the command and count as two hex digits
                // each, then the start address; station "01", RERR, count 4 and "R00000" give STX
                // followed by "014604R00000".
                string request = "\x02" + StationNo + ((int)Code).ToString("X2") + Count.ToString("X2") + Address;
                string answer = "";
                using (TcpClient client = new TcpClient(IP, Port))
                {
                    client.ReceiveTimeout = 3000;
                    NetworkStream stream = client.GetStream();
                    byte[] frame = Encoding.ASCII.GetBytes(request + CheckSum(request) + "\x03");
                    stream.Write(frame, 0, frame.Length);
                    int read;
                    // The reply is gathered a byte at a time, with STX kept and ETX dropped; a
                    // read that waits more than 3000 ms throws and ends up in the log.
                    while ((read = stream.ReadByte()) != 0x03)
                    {
                        if (read < 0)
                        {
                            throw new Exception("Fatek PLC closed the connection before ETX: " + answer);
                        }
                        answer += (char)read;
                    }
                }
                string body = answer.Substring(0, answer.Length - 2);
                if (CheckSum(body) != answer.Substring(body.Length))
                {
                    throw new Exception("Fatek answer checksum is wrong: " + answer);
                }
                // Index 5 is the error digit, after STX, the station and the command; the data
                // starts at index 6.
                if (body[5] != '0')
                {
                    throw new Exception("Fatek PLC answered error code " + body[5] + ": " + answer);
                }
                int width = Code == CommandCode.RERG ? 1 : 4;
                string prefix = Address.TrimEnd("0123456789".ToCharArray());
                int start = int.Parse(Address.Substring(prefix.Length));
                Dictionary<string, string> pointValue = new Dictionary<string, string>();
                for (int i = 0; i < Count; i++)
                {
                    // Keys keep the address's zero padding: "R00000" with count 2 gives R00000 and
                    // R00001, taking 4 hex digits each from index 6 and index 10.
                    pointValue.Add(prefix + (start + i).ToString("D" + (Address.Length - prefix.Length)), body.Substring(6 + i * width, width));
                }
                if (ReadSeriesDataComplete != null)
                {
                    ReadSeriesDataComplete(this, pointValue);
                }
            }
            catch (Exception ex)
            {
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        /// <summary>
        /// Returns the sum of the character codes modulo 256 as two uppercase hex digits; "AB" is
        /// 65+66=131, giving "83".
        /// </summary>
        private string CheckSum(string text)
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

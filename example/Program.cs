/*
 * Builds three device blocks (bits from M0000, two-register values from R00000, a register block
 * at R00010) and reads them through MoreDeviceRead from the PLC whose host and port are the first
 * two arguments. It then prints each block from the completion event and disposes the reader.
 */
using DeviceService.Device;
using DeviceService.Handshake;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            List<Device> devices = new List<Device>
            {
                new Device { IO_Address = "M0000", DataType = 0, Length = 4, Step = 1 },
                new Device { IO_Address = "R00000", DataType = 1, Length = 2, Step = 2, Byte = 2 },
                new Device { IO_Address = "R00010", DataType = 2, Length = 1, Step = 2 }
            };
            MoreDeviceRead reader = new MoreDeviceRead(devices, args[0], int.Parse(args[1]), "01");
            reader.DeviceActionComplete += Reader_DeviceActionComplete;
            reader.GetMoreDeviceValue();
            Console.WriteLine("isComplete: " + reader.isComplete);
            reader.Dispose();
        }

        static void Reader_DeviceActionComplete(List<Device> moreDeviceValue)
        {
            foreach (Device device in moreDeviceValue)
            {
                // Prints one line per block, in the form "M0000: Value 0 1 0 0; AddressValue
                // M0000=0 M0001=1 ...".
                Console.WriteLine(device.IO_Address + ": Value " + string.Join(" ", device.Value) + "; AddressValue " + string.Join(" ", device.AddressValue.Select(p => p.Key + "=" + p.Value)));
            }
        }
    }
}

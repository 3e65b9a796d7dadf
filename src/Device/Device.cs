/*
 * Holds one block to read: start address, data type, length, step and byte count as inputs, with
 * the results left in Value and AddressValue.
 */
using System.Collections.Generic;

namespace DeviceService.Device
{
    public class Device
    {
        public string IO_Address { get; set; }
        public int DataType { get; set; }
        public int Length { get; set; }
        public int Step { get; set; }
        public int Byte { get; set; }
        public bool IsComplete { get; set; }
        public string[] Value { get; set; }
        public Dictionary<string, string> AddressValue { get; set; }
    }
}

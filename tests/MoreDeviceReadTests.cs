using DeviceService.Handshake;
using Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DeviceService.Tests
{
    public class MoreDeviceReadTests
    {
        [Fact]
        public void BatchReadsEachDataType()
        {
            FatekPlc plc = new FatekPlc(15001);
            plc.Memory["M0001"] = 1;
            // 22136 is 0x5678 and 4660 is 0x1234, so the expected "12345678" for R00000 puts the
            // higher address's word first; likewise R00002=1 and R00003=2 give "00020001".
            plc.Memory["R00000"] = 22136;
            plc.Memory["R00001"] = 4660;
            plc.Memory["R00002"] = 1;
            plc.Memory["R00003"] = 2;
            // 65 and 66 are 0x41 and 0x42; with DataType 2 they are joined in address order as
            // "00410042".
            plc.Memory["R00010"] = 65;
            plc.Memory["R00011"] = 66;
            plc.Memory["X0012"] = 1;
            plc.Memory["R00021"] = 2;
            List<Device.Device> devices = new List<Device.Device>
            {
                new Device.Device { IO_Address = "M0000", DataType = 0, Length = 4, Step = 1 },
                new Device.Device { IO_Address = "R00000", DataType = 1, Length = 2, Step = 2, Byte = 2 },
                new Device.Device { IO_Address = "R00010", DataType = 2, Length = 1, Step = 2 },
                new Device.Device { IO_Address = "X0010", DataType = 0, Length = 2, Step = 2 },
                new Device.Device { IO_Address = "R00020", DataType = 2, Length = 2, Step = 1 }
            };
            MoreDeviceRead reader = new MoreDeviceRead(devices, "127.0.0.1", 15001, "01");
            List<Device.Device> completed = null;
            reader.DeviceActionComplete += moreDeviceValue => completed = moreDeviceValue;

            reader.GetMoreDeviceValue();

            // The event hands back the very list given to the constructor, with its devices filled
            // in.
            Assert.Same(devices, completed);
            Assert.True(reader.isComplete);
            Assert.Equal(new[] { "0", "1", "0", "0" }, devices[0].Value);
            Assert.Equal(new Dictionary<string, string> { { "M0000", "0" }, { "M0001", "1" }, { "M0002", "0" }, { "M0003", "0" } }, devices[0].AddressValue);
            Assert.Equal(new Dictionary<string, string> { { "R00000", "12345678" }, { "R00002", "00020001" } }, devices[1].AddressValue);
            Assert.Equal(new[] { "00410042" }, devices[2].Value);
            Assert.Equal(new Dictionary<string, string> { { "X0010", "00" }, { "X0012", "10" } }, devices[3].AddressValue);
            Assert.Equal(new[] { "0000", "0002" }, devices[4].Value);
        }

        [Fact]
        public void PollingRereadsOnlyBlocksNotComplete()
        {
            FatekPlc plc = new FatekPlc(15002);
            plc.Memory["M0000"] = 1;
            Device.Device bit = new Device.Device { IO_Address = "M0000", DataType = 0, Length = 1, Step = 1 };
            MoreDeviceRead reader = new MoreDeviceRead(new List<Device.Device> { bit }, "127.0.0.1", 15002, "01");
            reader.DeviceActionComplete += moreDeviceValue => { };
            reader.GetMoreDeviceValue();
            plc.Memory["M0000"] = 0;

            // M0000 has changed to 0, yet the value stays "1", because the block that is already
            // complete is not read again.
            reader.GetMoreDeviceValue();
            Assert.Equal("1", bit.Value[0]);

            reader.Dispose();
            // After Dispose, the same call reads the PLC again and now sees 0.
            reader.GetMoreDeviceValue();
            Assert.Equal("0", bit.Value[0]);

            Device.Device register = new Device.Device { IO_Address = "R00005", DataType = 1, Length = 1, Step = 1, Byte = 1 };
            plc.Memory["R00005"] = 255;
            // Replacing the list makes the new register block get read; 255 comes back as the four
            // hex digits "00FF".
            reader.moreDeviceValue = new List<Device.Device> { bit, register };
            reader.GetMoreDeviceValue();
            Assert.Equal(new[] { "00FF" }, register.Value);
        }

        [Fact]
        public void PlcNotAnsweringIsLogged()
        {
            // Deleting today's log first means the assertion sees only entries written by this
            // run; the path matches the one Log.WriteErrorLog builds.
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", DateTime.Now.ToString("yyyyMMdd") + ".log");
            if (File.Exists(log))
            {
                File.Delete(log);
            }
            List<Device.Device> devices = new List<Device.Device> { new Device.Device { IO_Address = "M0000", DataType = 0, Length = 1, Step = 1 } };
            MoreDeviceRead reader = new MoreDeviceRead(devices, "127.0.0.1", 15003, "01");
            bool fired = false;
            reader.DeviceActionComplete += moreDeviceValue => fired = true;

            reader.GetMoreDeviceValue();

            Assert.False(fired);
            Assert.False(reader.isComplete);
            Assert.Contains("Connection refused", File.ReadAllText(log));
        }
    }
}

/*
 * Reads a batch of devices from one PLC endpoint. Each device gets its own FatekProtocol instance,
 * indexed in step with moreDeviceValue, and each unfinished device gets one series read. Replies
 * arrive through ReadSeriesDataComplete and are matched back to a device by the reply's first
 * address key. They are decoded by the device's DataType into Value and AddressValue, and that
 * device is marked complete. Once every device is complete and a handler is attached, isComplete
 * is set and DeviceActionComplete fires with the whole list; Dispose clears the flags so the next
 * GetMoreDeviceValue call reads everything again.
 */
using DeviceService.Device;
using DeviceService.Log;
using DeviceService.NetWork;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceService.Handshake
{
    public class MoreDeviceRead : IDisposable
    {
        /// <summary>
        /// Handlers receive the same list instance the reader holds, with each device's decoded
        /// values filled in.
        /// </summary>
        public delegate void DeviceActionEventArgs(List<Device.Device> moreDeviceValue);
        public event DeviceActionEventArgs DeviceActionComplete;

        public List<Device.Device> moreDeviceValue;
        private string IP = "";
        private int Port = 500;
        private string StationNo = "";
        private EnumPLCType PlcType = EnumPLCType.YH;
        /// <summary>
        /// One protocol object per device; slot i serves moreDeviceValue[i], and GetMoreDeviceValue
        /// relies on this when it indexes both by the same i.
        /// </summary>
        private FatekProtocol[] FpService;
        private bool complete;
        /// <summary>
        /// Set true only when the completion event is raised; Dispose sets it back to false.
        /// </summary>
        public bool isComplete
        {
            get
            {
                return complete;
            }
            set
            {
                complete = value;
            }
        }

        /// <summary>
        /// Protocol objects are built only for a non-null, non-empty list; otherwise FpService
        /// stays null until UpdateDevice sees a usable list.
        /// </summary>
        public MoreDeviceRead(List<Device.Device> moreDeviceValue, string IP, int Port, string StationNo, EnumPLCType PlcType = EnumPLCType.YH)
        {
            try
            {
                this.moreDeviceValue = moreDeviceValue;
                this.IP = IP;
                this.Port = Port;
                this.StationNo = StationNo;
                this.PlcType = PlcType;
                if (moreDeviceValue != null && moreDeviceValue.Count > 0)
                {
                    FpService = new FatekProtocol[moreDeviceValue.Count];
                    for (int i = 0; i < moreDeviceValue.Count; i++)
                    {
                        FpService[i] = new FatekProtocol();
                        FpService[i].ReadSeriesDataComplete += MoreDeviceRead_ReadSeriesDataComplete;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        /// <summary>
        /// Rebuilds the protocol array with fresh subscriptions only when its length no longer
        /// matches the device list, e.g. after devices were added; a list of equal length keeps the
        /// existing instances.
        /// </summary>
        private void UpdateDevice()
        {
            try
            {
                if (moreDeviceValue != null && moreDeviceValue.Count > 0)
                {
                    if(FpService == null || FpService.Count() != moreDeviceValue.Count)
                    {
                        FpService = new FatekProtocol[moreDeviceValue.Count];
                        for (int i = 0; i < moreDeviceValue.Count; i++)
                        {
                            FpService[i] = new FatekProtocol();
                            FpService[i].ReadSeriesDataComplete += MoreDeviceRead_ReadSeriesDataComplete;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        /// <summary>
        /// Starts reads only for devices not yet complete, so a repeated call after partial replies
        /// asks again just for the missing ones.
        /// </summary>
        public void GetMoreDeviceValue()
        {
            try
            {
                UpdateDevice();            
                for (int i = 0; i < moreDeviceValue.Count; i++)
                {
                    if (!moreDeviceValue[i].IsComplete)
                    {
                        // DataType 0 uses RERG and any other type uses RERR; the requested count
                        // is Length × Step, e.g. 10 values of 2 units each ask for 20.
                        FpService[i].ReadSeriesData(IP, Port, StationNo, moreDeviceValue[i].DataType == 0 ? CommandCode.RERG : CommandCode.RERR, moreDeviceValue[i].IO_Address, moreDeviceValue[i].Length * moreDeviceValue[i].Step);
                    }
                    // The pause runs after every device, skipped or not, so a pass over n devices
                    // blocks the caller for about n × 50 ms.
                    System.Threading.Thread.Sleep(50);
                }
            }
            catch (Exception ex)
            {
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        void MoreDeviceRead_ReadSeriesDataComplete(object sender, Dictionary<string, string> pointValue)
        {
            try
            {
                if (pointValue.Count > 0)
                {
                    // Only the reply's first key is compared with IO_Address, so a reply maps to a
                    // device only when it starts at that device's address; if several devices
                    // share the address, the first in list order is taken.
                    var device = moreDeviceValue.Where(ioa => ioa.IO_Address == pointValue.Keys.FirstOrDefault()).FirstOrDefault();
                    if (device != null)
                    {
                        try
                        {
                            string pointValueString = "";
                            switch (device.DataType)
                            {
                                case 0:
                                    device.Value = new string[device.Length];
                                    device.AddressValue = new Dictionary<string,string>();
                                    // Values are joined in key order into one string, which the
                                    // loop then cuts into Length slices of Step characters each.
                                    pointValueString = string.Join("", pointValue.OrderBy(o => o.Key).ToDictionary(o => o.Key, p => p.Value).Values);
                                    for (int i = 0; i < device.Value.Length; i++)
                                    {
                                        if (pointValueString.Length >= (i * device.Step + device.Step))
                                        {
                                            device.Value[i] = pointValueString.Substring(i * device.Step, device.Step);
                                        }
                                        // The address key adds i × Step to the last four digits of
                                        // IO_Address, e.g. R0100 with Step 2 gives R0100, R0102,
                                        // R0104.
                                        device.AddressValue.Add(device.IO_Address.Substring(0, device.IO_Address.Length - 4) + string.Format("{0:0000}", int.Parse(device.IO_Address.Substring(device.IO_Address.Length - 4, 4)) + i * device.Step), device.Value[i].ToString());
                                    }
                                    break;
                                case 1:
                                    // Entries are grouped Step at a time in the dictionary's
                                    // enumeration order; integer division drops any trailing
                                    // partial group.
                                    device.Value = new string[pointValue.Count / device.Step];
                                    device.AddressValue = new Dictionary<string, string>();
                                    for (int i = 0; i < device.Value.Length; i++)
                                    {
                                        for (int j = 0; j < device.Step; j++)
                                        {
                                            if (i * device.Step + j < pointValue.Count)
                                            {
                                                // Each later entry is prepended, so entries a then b
                                                // build ba.
                                                device.Value[i] = pointValue.Values.ElementAt(i * device.Step + j) + device.Value[i];
                                            }
                                        }
                                        // Here the key steps by Byte over the last five digits,
                                        // e.g. X00010 with Byte 8 gives X00010, X00018.
                                        device.AddressValue.Add(device.IO_Address.Substring(0, device.IO_Address.Length - 5) + string.Format("{0:00000}", int.Parse(device.IO_Address.Substring(device.IO_Address.Length - 5, 5)) + i * device.Byte), device.Value[i].ToString());
                                    }
                                    break;
                                case 2:
                                    device.Value = new string[pointValue.Count / device.Step];
                                    device.AddressValue = new Dictionary<string, string>();
                                    // Each group of Step entries is sorted by key before joining;
                                    // this case fills Value only and leaves AddressValue empty.
                                    Dictionary<string, string>[] pointKey = new Dictionary<string, string>[pointValue.Count / device.Step];
                                    for (int i = 0; i < pointKey.Count(); i++)
                                    {
                                        pointKey[i] = new Dictionary<string, string>();
                                        for (int j = 0; j < device.Step; j++)
                                        {
                                            if (i * device.Step + j < pointValue.Count)
                                            {
                                                pointKey[i].Add(pointValue.Keys.ElementAt(i * device.Step + j), pointValue.Values.ElementAt(i * device.Step + j));
                                            }
                                        }
                                        pointValueString = string.Join("", pointKey[i].OrderBy(o => o.Key).ToDictionary(o => o.Key, p => p.Value).Values);
                                        device.Value[i] = pointValueString;
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
                        }
                        // A decoding error is logged by the inner catch and the device is still
                        // marked complete, so one bad reply does not stall the batch.
                        device.IsComplete = true;
                        // The event fires only when no device is left incomplete and a handler is
                        // attached; isComplete is set only in that case.
                        if (moreDeviceValue.Where(ic => ic.IsComplete == false).Count() == 0)
                        {
                            if (DeviceActionComplete != null)
                            {
                                isComplete = true;
                                DeviceActionComplete(moreDeviceValue);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        /// <summary>
        /// Only resets completion flags on the reader and each device; protocol objects are left as
        /// they are, so the instance can run another pass.
        /// </summary>
        public void Dispose()
        {
            isComplete = false;
            moreDeviceValue.ForEach(ic => ic.IsComplete = false);
        }
    }
}

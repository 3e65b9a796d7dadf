/*
 * Kinds of PLC; YH is the sole member.
 */
namespace DeviceService.Device
{
    public enum EnumPLCType
    {
        YH
    }
}

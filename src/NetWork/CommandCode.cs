/*
 * Fatek continuous-read commands: 0x44 for discretes and 0x46 for registers, sent as "44" and
 * "46".
 */
namespace DeviceService.NetWork
{
    public enum CommandCode
    {
        RERG = 0x44,
        RERR = 0x46
    }
}

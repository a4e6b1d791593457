/*
 * Chooses ISO or non-ISO CAN FD frame format for an FD configuration.
 */
namespace TorvoTo.InterfaceDrivers.Common
{
    public enum FDType
    {
        FDType_ISO,
        FDType_NonISO
    }
}

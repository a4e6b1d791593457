namespace TorvoTo.InterfaceDrivers.Common
{
    /// <summary>
    /// Holds a driver's own negative status code; the Kvaser driver casts its CANlib status here.
    /// </summary>
    public enum InterfaceError
    {
        DeviceDisconnected = -3
    }
}

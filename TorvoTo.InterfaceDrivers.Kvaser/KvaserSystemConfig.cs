namespace TorvoTo.InterfaceDrivers.Kvaser
{
    /// <summary>
    /// For setting some system level settings not accessible using the .Net API
    /// </summary>
    public class KvaserSystemConfig
    {
        /// <summary>
        /// Carries settings that are set outside the .NET CANlib calls.
        /// </summary>
        public int UsbThrottle { get; set; }

        public ushort TxWaitCount { get; set; }
    }
}

namespace TorvoTo.InterfaceDrivers.Common
{
    /// <summary>
    /// The numeric value of each member is the bit rate in bits per second.
    /// </summary>
    public enum BaudRate
    {
        Baud_10Kbit = 10000,
        Baud_50Kbit = 50000,
        Baud_100Kbit = 100000,
        Baud_125Kbit = 125000,
        Baud_250Kbit = 250000,
        Baud_500Kbit = 500000,
        Baud_1Mbit = 1000000
    }
}

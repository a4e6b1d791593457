/*
 * Translates between CANlib values and the driver's common types: ResultTranslator maps a CANlib
 * status to an InterfaceResult, and KvaserValue maps a common BaudRate to the matching CANlib
 * bitrate constant.
 */
using canlibCLSNET;
using TorvoTo.InterfaceDrivers.Common;

namespace TorvoTo.InterfaceDrivers.Kvaser
{
    public static class Extensions
    {
        public static InterfaceResult ResultTranslator(this Canlib.canStatus status)
        {
            // Only canOK and canERR_NOMSG get their own results; the default label shares the
            // canERR_PARAM body, so any other status becomes Failure.
            switch (status)
            {
                case Canlib.canStatus.canOK:
                    return InterfaceResult.Success;

                // An empty receive queue is reported as a timeout rather than a failure.
                case Canlib.canStatus.canERR_NOMSG:
                    return InterfaceResult.ReadTimeout;

                default:
                case Canlib.canStatus.canERR_PARAM:
                    return InterfaceResult.Failure;
            }
        }

        public static int KvaserValue(this BaudRate baudRate)
        {
            switch (baudRate)
            {
                case BaudRate.Baud_10Kbit:
                    return Canlib.canBITRATE_10K;

                case BaudRate.Baud_50Kbit:
                    return Canlib.canBITRATE_50K;

                case BaudRate.Baud_100Kbit:
                    return Canlib.canBITRATE_100K;

                case BaudRate.Baud_125Kbit:
                    return Canlib.canBITRATE_125K;

                case BaudRate.Baud_250Kbit:
                    return Canlib.canBITRATE_250K;

                case BaudRate.Baud_500Kbit:
                    return Canlib.canBITRATE_500K;

                case BaudRate.Baud_1Mbit:
                    return Canlib.canBITRATE_1M;

                // Any other BaudRate throws rather than being mapped to a nearby rate.
                default: throw new System.Exception($"Baudrate '{baudRate}' is not supported on Kvaser.");
            }
        }
    }
}

/*
 * Discovers the Kvaser channels visible through CANlib and wraps each named one in a
 * KvaserCanInterface. The constructor initializes CANlib, then GetInterfaces counts channels,
 * queries each channel's name and card serial number, and throws a KvaserException carrying the
 * status on any failed query.
 */
using canlibCLSNET;
using TorvoTo.InterfaceDrivers.Common;
using NLog;
using System.Collections.Generic;

namespace TorvoTo.InterfaceDrivers.Kvaser
{
    public class KvaserInterfaceFactory : IInterfaceFactory
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static int NumberOfChannels
        {
            get
            {
                int num;
                Canlib.canGetNumberOfChannels(out num);
                return num;
            }
        }

        public KvaserInterfaceFactory()
        {
            Canlib.canInitializeLibrary();
        }

        public IEnumerable<IInterface> GetInterfaces()
        {
            var interfaces = new List<IInterface>();

            int numberOfChannels;
            Canlib.canStatus res = Canlib.canGetNumberOfChannels(out numberOfChannels);
            // CANlib error statuses are negative and canOK is zero, so any value below canOK
            // counts as failure.
            if (res < Canlib.canStatus.canOK)
                throw new KvaserException("Cannot get number of channels.", res);

            // Channel indexes run from 0 to the count minus 1; for example a count of 3 queries
            // channels 0, 1 and 2, and each index is passed to Create as the channel number.
            for (int channel = 0; channel < numberOfChannels; channel++)
            {
                object name;
                res = Canlib.canGetChannelData(channel, Canlib.canCHANNELDATA_CHANNEL_NAME, out name);
                if (res < Canlib.canStatus.canOK)
                    throw new KvaserException($"Cannot get '{nameof(Canlib.canCHANNELDATA_CHANNEL_NAME)}' for channel '{channel}'", res);

                object serial;
                res = Canlib.canGetChannelData(channel, Canlib.canCHANNELDATA_CARD_SERIAL_NO, out serial);
                if (res < Canlib.canStatus.canOK)
                    throw new KvaserException($"Cannot get '{nameof(Canlib.canCHANNELDATA_CARD_SERIAL_NO)}' for channel '{channel}', name '{name}'", res);

                // A channel with no name is skipped without error, so the list may hold fewer
                // interfaces than the channel count.
                if (name != null)
                {
                    KvaserCanInterface intf = KvaserCanInterface.Create((string)name, channel, (long)serial);
                    interfaces.Add(intf);
                    logger.Info($"New Kvaser Interface. {intf}");
                }
            }

            return interfaces;
        }
    }
}

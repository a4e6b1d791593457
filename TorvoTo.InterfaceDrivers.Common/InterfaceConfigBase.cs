/*
 * Holds the settings that every interface config shares, baud rate and silent mode, and is the
 * type that CanInterface.Configuration exchanges.
 */
using System.ComponentModel.DataAnnotations;

namespace TorvoTo.InterfaceDrivers.Common
{
    public class InterfaceConfigBase
    {
        private int _baudRate;
        private bool _silentMode;

        public int BaudRate
        {
            get
            {
                return _baudRate;
            }
            set
            {
                _baudRate = value;
            }
        }

        public bool SilentMode
        {
            get
            {
                return _silentMode;
            }
            set
            {
                _silentMode = value;
            }
        }

        /// <summary>
        /// Sets a 500000 BaudRate default that the CAN and CAN FD configs inherit; SilentMode stays
        /// false.
        /// </summary>
        public InterfaceConfigBase()
        {
            _baudRate = 500000;
        }
    }
}

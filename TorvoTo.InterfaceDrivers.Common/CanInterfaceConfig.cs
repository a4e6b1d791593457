/*
 * Holds classic CAN channel settings on top of the base baud rate and silent-mode flag: bit-timing
 * segments, sampling values, timeouts and transmit echo. Every property is a plain field store
 * with no range checks, so nothing here keeps the timing values consistent with BaudRate. Apart
 * from the inherited 500000 BaudRate, each value starts at 0 or false.
 */
using System.ComponentModel.DataAnnotations;

namespace TorvoTo.InterfaceDrivers.Common
{
    public class CanInterfaceConfig : InterfaceConfigBase
    {
        private int _tseg1;
        private int _tseg2;
        private int _sampleCount;
        private int _synchronizationJumpWidth;
        private long _readTimeout;
        private long _writeTimeout;
        private bool _txEcho;
        private int _noSamp;

        public int Tseg1
        {
            get
            {
                return _tseg1;
            }
            set
            {
                _tseg1 = value;
            }
        }

        public int Tseg2
        {
            get
            {
                return _tseg2;
            }
            set
            {
                _tseg2 = value;
            }
        }

        /// <summary>
        /// SampleCount and NoSamp are two independent fields; setting one does not update the
        /// other.
        /// </summary>
        public int SampleCount
        {
            get
            {
                return _sampleCount;
            }
            set
            {
                _sampleCount = value;
            }
        }

        public int SynchronizationJumpWidth
        {
            get
            {
                return _synchronizationJumpWidth;
            }
            set
            {
                _synchronizationJumpWidth = value;
            }
        }

        /// <summary>
        /// Stored as a long with no unit set by this class; both timeouts default to 0.
        /// </summary>
        public long ReadTimeout
        {
            get
            {
                return _readTimeout;
            }
            set
            {
                _readTimeout = value;
            }
        }

        public long WriteTimeout
        {
            get
            {
                return _writeTimeout;
            }
            set
            {
                _writeTimeout = value;
            }
        }

        public bool TxEcho
        {
            get
            {
                return _txEcho;
            }
            set
            {
                _txEcho = value;
            }
        }

        public int NoSamp
        {
            get
            {
                return _noSamp;
            }
            set
            {
                _noSamp = value;
            }
        }

    }
}

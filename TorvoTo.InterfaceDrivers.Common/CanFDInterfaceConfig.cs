/*
 * Extends the classic CAN settings with the FD type and a second set of timing values for the FD
 * data phase. Because it derives from CanInterfaceConfig, it also carries the arbitration-phase
 * Tseg1, Tseg2 and SynchronizationJumpWidth, plus the 500000 BaudRate default from
 * InterfaceConfigBase.
 */
using System.ComponentModel.DataAnnotations;

namespace TorvoTo.InterfaceDrivers.Common
{
    public class CanFDInterfaceConfig : CanInterfaceConfig
    {
        private FDType _fdType;

        private int _dataPhaseBaudRate;

        private int _tseg1_FD;

        private int _tseg2_FD;

        private int _synchronizationJumpWidth_FD;

        /// <summary>
        /// Starts at the enum's zero value until set.
        /// </summary>
        public FDType FDType
        {
            get
            {
                return _fdType;
            }
            set
            {
                _fdType = value;
            }
        }

        /// <summary>
        /// Unlike BaudRate, this has no default and stays 0 until set.
        /// </summary>
        public int DataPhaseBaudRate
        {
            get
            {
                return _dataPhaseBaudRate;
            }
            set
            {
                _dataPhaseBaudRate = value;
            }
        }

        /// <summary>
        /// The _FD values are stored apart from the inherited Tseg1, Tseg2 and
        /// SynchronizationJumpWidth, so setting one set never changes the other.
        /// </summary>
        public int Tseg1_FD
        {
            get
            {
                return _tseg1_FD;
            }
            set
            {
                _tseg1_FD = value;
            }
        }


        public int Tseg2_FD
        {
            get
            {
                return _tseg2_FD;
            }
            set
            {
                _tseg2_FD = value;
            }
        }

        public int SynchronizationJumpWidth_FD
        {
            get
            {
                return _synchronizationJumpWidth_FD;
            }
            set
            {
                _synchronizationJumpWidth_FD = value;
            }
        }

    }
}

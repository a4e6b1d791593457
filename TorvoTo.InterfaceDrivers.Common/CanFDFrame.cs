/*
 * Represents one CAN FD frame on top of FrameBase, adding extended-identifier, bit-rate-switch and
 * error-passive flags. The constructor fills in only the identifier, payload and timestamp, so all
 * three flags start false and callers set them afterwards, while FDF is fixed at true.
 */
namespace TorvoTo.InterfaceDrivers.Common
{
    public class CanFDFrame : FrameBase
    {
        private bool _isExtended;

        private bool _bitRateSwitch;

        private bool _isErrorPassive;

        public bool IsExtended
        {
            get
            {
                return _isExtended;
            }
            set
            {
                _isExtended = value;
            }
        }

        public bool BitRateSwitch
        {
            get
            {
                return _bitRateSwitch;
            }
            set
            {
                _bitRateSwitch = value;
            }
        }

        public bool IsErrorPassive
        {
            get
            {
                return _isErrorPassive;
            }
            set
            {
                _isErrorPassive = value;
            }
        }

        /// <summary>
        /// Read-only and true for every instance; CanFrame has no such member.
        /// </summary>
        public bool FDF
        {
            get
            {
                return true;
            }
        }

        public CanFDFrame(int id, byte[] data, long time, int flags)
            : base(time)
        {
            Identifier = id;
            Data = data;
        }

        /// <summary>
        /// The ID is padded to at least three hex digits, so 0x5 prints as "005", and payload bytes
        /// print in decimal joined by commas; BitRateSwitch and IsErrorPassive are not part of the
        /// text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("ID: 0x{0:X3} [{1}] {2} (Time: {3}) (Extended: {4}) (Error: {5})", Identifier, FrameLength, string.Join(",", Data), Timestamp, IsExtended, IsErrorFrame);
        }
    }
}

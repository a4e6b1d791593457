/*
 * Represents one classic CAN frame built on FrameBase, adding remote and extended-identifier
 * flags. The constructors set only the identifier, payload and timestamp, so both flags start
 * false and callers set them afterwards.
 */
namespace TorvoTo.InterfaceDrivers.Common
{
    public class CanFrame : FrameBase
    {
        private bool _isRemote;
        private bool _isExtended;

        public bool IsRemote
        {
            get
            {
                return _isRemote;
            }
            set
            {
                _isRemote = value;
            }
        }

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

        public CanFrame(int id, byte[] data, long time, int flags)
            : base(time)
        {
            Identifier = id;
            Data = data;
        }

        /// <summary>
        /// For frames built locally: passing time 0 gives a zero Timestamp.
        /// </summary>
        public CanFrame(int id, byte[] data)
            : this(id, data, 0, 0)
        {
        }

        /// <summary>
        /// Same layout as CanFDFrame's text plus the Remote flag; ID 0x7DF prints as "7DF" and
        /// bytes {1, 255} as "1,255".
        /// </summary>
        public override string ToString()
        {
            return string.Format("ID: 0x{0:X3} [{1}] {2} (Time: {3}) (Remote: {4}) (Extended: {5}) (Error: {6})", Identifier, FrameLength, string.Join(",", Data), Timestamp, IsRemote, IsExtended, IsErrorFrame);
        }
    }
}

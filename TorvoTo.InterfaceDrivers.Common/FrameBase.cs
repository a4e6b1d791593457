/*
 * Holds the fields that CAN and CAN FD frames share: identifier, payload, timestamp and an
 * error-frame flag. The payload array is the only store of the frame length, so FrameLength and
 * Data are two views of one field.
 */
using System;
using System.Linq;

namespace TorvoTo.InterfaceDrivers.Common
{
    public class FrameBase
    {
        private byte[] _data;
        private int _id;
        private TimeSpan _ts;
        private bool _isErrorFrame;

        public int Identifier
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public TimeSpan Timestamp
        {
            get
            {
                return _ts;
            }
            set
            {
                _ts = value;
            }
        }

        /// <summary>
        /// Reading requires Data to be non-null. Setting replaces Data with a new zero-filled array
        /// of that size and drops the old bytes, so set FrameLength before filling Data, not after.
        /// A negative value throws.
        /// </summary>
        public int FrameLength
        {
            get
            {
                return _data.Length;
            }
            set
            {
                _data = new byte[value];
            }
        }

        public bool IsErrorFrame
        {
            get
            {
                return _isErrorFrame;
            }
            set
            {
                _isErrorFrame = value;
            }
        }

        public byte[] Data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
            }
        }

        /// <summary>
        /// The input counts microseconds: one tick is 100 ns, so time 1500 becomes 15000 ticks, or
        /// 1.5 ms.
        /// </summary>
        public FrameBase(long time)
        {
            Timestamp = TimeSpan.FromTicks(time * 10);
        }

        public override string ToString()
        {
            return string.Format("ID: 0x{0:X3} {1}", Identifier, string.Join(" ", Data));
        }
    }
}

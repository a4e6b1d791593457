/*
 * Checks frame and configuration basics without any bus: timestamp units, ToString layout,
 * resizing data with FrameLength, and the config conversion helpers.
 */
using System;
using TorvoTo.InterfaceDrivers.Common;
using Xunit;

namespace IxbeNia.Tests
{
    public class FrameTests
    {
        [Fact]
        public void FramesTakeTheirTimestampInMicroseconds()
        {
            // 1500 µs equals 15000 ticks of 100 ns each, so the third constructor argument is read
            // as microseconds. The FD frame reads it the same way.
            Assert.Equal(TimeSpan.FromTicks(15000), new CanFrame(1, new byte[0], 1500, 0).Timestamp);
            Assert.Equal(TimeSpan.FromTicks(25000), new CanFDFrame(1, new byte[0], 2500, 0).Timestamp);
        }

        [Fact]
        public void ToStringShowsIdentifierLengthDataAndFlags()
        {
            CanFrame frame = new CanFrame(0x12, new byte[] { 1, 2 }) { IsExtended = true };
            CanFDFrame fdFrame = new CanFDFrame(0x1ABCDEF, new byte[] { 3 }, 1000, 0) { IsErrorFrame = true };

            // Ids are shown as at least three hex digits, and the data as comma-separated decimal
            // bytes. Only the classic frame lists the Remote flag, and a zero timestamp prints
            // without a fraction.
            Assert.Equal("ID: 0x012 [2] 1,2 (Time: 00:00:00) (Remote: False) (Extended: True) (Error: False)", frame.ToString());
            Assert.Equal("ID: 0x1ABCDEF [1] 3 (Time: 00:00:00.0010000) (Extended: False) (Error: True)", fdFrame.ToString());
        }

        [Fact]
        public void SettingFrameLengthReplacesTheDataWithZeros()
        {
            CanFrame frame = new CanFrame(1, new byte[] { 1, 2, 3 });
            Assert.Equal(3, frame.FrameLength);

            // Changing FrameLength discards the old bytes rather than keeping or padding them.
            frame.FrameLength = 5;

            Assert.Equal(new byte[5], frame.Data);
        }

        [Fact]
        public void ConfigsConvertOnlyToTheirOwnTypeOrABase()
        {
            InterfaceConfigBase plain = new InterfaceConfigBase();
            InterfaceConfigBase can = new CanInterfaceConfig();
            InterfaceConfigBase fd = new CanFDInterfaceConfig();

            // An FD config also converts to a CAN config, but a plain CAN config does not convert
            // to FD. Anything else gives null.
            Assert.Null(plain.AsCanConfig());
            Assert.Null(plain.AsCanFDConfig());
            Assert.Same(can, can.AsCanConfig());
            Assert.Null(can.AsCanFDConfig());
            Assert.Same(fd, fd.AsCanConfig());
            Assert.Same(fd, fd.AsCanFDConfig());
            // Calling this on a null reference returns null instead of throwing, which works only
            // because AsCanConfig is an extension method.
            Assert.Null(((InterfaceConfigBase)null).AsCanConfig());
        }
    }
}

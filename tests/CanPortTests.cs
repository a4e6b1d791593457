/*
 * Tests the CAN port class on the first virtual channel against a CanDevice on the second. xUnit
 * builds a new instance of this class for each test, so every test gets its own port and its own
 * reply table. Dispose disconnects the port after each test. The device is created before the port
 * connects or sends, so the device is on the bus to answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxbeNia.Ports;
using TorvoTo.InterfaceDrivers.Kvaser;
using Xunit;

namespace IxbeNia.Tests
{
    public class CanPortTests : IDisposable
    {
        private readonly CAN can = new CAN() { Port = KvaserCanInterface.Factory.GetInterfaces().First() };
        /// <summary>
        /// Maps each command the port sends to the device's reply. Replies end in ":OK", or in
        /// another code after the colon; CanDevice appends the end marker itself.
        /// </summary>
        private readonly Dictionary<string, string> replies = new Dictionary<string, string>()
        {
            { Cmnds.Read.Configuration, "00120034:OK" },
            { Cmnds.Read.SerialNumber, "SN: 4711:OK" },
            { Cmnds.Read.Hardware, "00020003:OK" },
            { Cmnds.Read.FWversion, "0107:OK" },
            { Resources.StringTable.TduI3V8RP7(2816), ":OK" },
        };

        public void Dispose()
        {
            can.Disconnect();
        }

        [Fact]
        public void GetDeviceInfoReadsTheDevice()
        {
            using (new CanDevice(replies))
            {
                can.Connect();
                // Connect returns only after the link is up, since Connected is checked
                // immediately afterwards.
                Assert.True(can.Connected);

                DeviceInfo info = can.GetDeviceInfo();

                // The configuration reply 00120034 gives variant 0x12 from the first four digits
                // and product 0x34 from the last four.
                Assert.Equal((ushort)0x12, info.VariantID);
                Assert.Equal((ushort)0x34, info.ProductID);
                Assert.Equal("SN: 4711", info.SerialNumber);
                // The hardware reply 00020003 becomes "Rev 2.3", and firmware 0107 becomes "1.7",
                // as in DeviceInfoTests.
                Assert.Equal("Rev 2.3", info.HwVersionString);
                Assert.Equal("1.7", info.FirmwareVersion);
            }
        }

        [Fact]
        public void ResetToBootloaderSendsTheTriggerForTheVersion()
        {
            using (CanDevice device = new CanDevice(replies))
            {
                // Version 1 must send trigger 0xFE and version 0 must send 0x63, and they are
                // expected in call order. TryTake waits up to 2000 ms for each.
                can.ResetToBootloader(1);
                can.ResetToBootloader(0);

                byte[] trigger;
                Assert.True(device.Resets.TryTake(out trigger, 2000));
                Assert.Equal(new byte[] { 0xFE }, trigger);
                Assert.True(device.Resets.TryTake(out trigger, 2000));
                Assert.Equal(new byte[] { 0x63 }, trigger);
            }
        }

        [Fact]
        public void ExitBootloaderReturnsOnTheReply()
        {
            using (CanDevice device = new CanDevice(replies))
            {
                can.ExitBootloader();

                // BlockingCollection enumerates the items it currently holds. So when
                // ExitBootloader returns, exactly this one command must have reached the device.
                Assert.Equal(new[] { Resources.StringTable.TduI3V8RP7(2816) }, device.Commands);
            }
        }

        [Fact]
        public void AnErrorReplyEndsGetDeviceInfoAndDisconnectEndsTheLink()
        {
            // Replaces the hardware reply with error code E3. This affects only this test, because
            // the dictionary belongs to this test's instance.
            replies[Cmnds.Read.Hardware] = "00020003:E3";
            using (new CanDevice(replies))
            {
                can.Connect();

                // A reply ending in ":E3" instead of ":OK" makes GetDeviceInfo throw
                // ResponseException; the port still counts as connected until Disconnect.
                Assert.Throws<ResponseException>(() => can.GetDeviceInfo());

                can.Disconnect();
                Assert.False(can.Connected);
            }
        }
    }
}

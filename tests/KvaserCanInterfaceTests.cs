using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using canlibCLSNET;
using TorvoTo.InterfaceDrivers.Common;
using TorvoTo.InterfaceDrivers.Kvaser;
using Xunit;

namespace IxbeNia.Tests
{
    public class KvaserCanInterfaceTests : IDisposable
    {
        private readonly List<IInterface> interfaces = KvaserCanInterface.Factory.GetInterfaces().ToList();

        public void Dispose()
        {
            foreach (IInterface canInterface in interfaces)
            {
                canInterface.Disconnect();
                canInterface.Close();
            }
        }

        /// <summary>
        /// Any failure in Open or Connect fails the test here, and the returned queue collects
        /// every frame the channel raises from then on.
        /// </summary>
        private BlockingCollection<FrameBase> Connect(IInterface canInterface, InterfaceConfigBase config)
        {
            BlockingCollection<FrameBase> received = new BlockingCollection<FrameBase>();
            canInterface.Configuration = config;
            canInterface.FrameReceived += received.Add;
            Assert.Equal(InterfaceResult.Success, canInterface.Open());
            Assert.Equal(InterfaceResult.Success, canInterface.Connect());
            return received;
        }

        /// <summary>
        /// Returns null when no frame arrives within the timeout; the tests use that with a short
        /// wait to show that a frame was not delivered.
        /// </summary>
        private static FrameBase Next(BlockingCollection<FrameBase> received, int milliseconds = 2000)
        {
            FrameBase frame;
            received.TryTake(out frame, milliseconds);
            return frame;
        }

        [Fact]
        public void FactoryListsTheVirtualChannels()
        {
            // Channel ids follow the stub's channel numbers 0 and 1, and the stub gives each
            // channel its own serial, 10001 and 10002.
            Assert.Equal(new[] { 0, 1 }, interfaces.Select(i => i.ChannelID));
            Assert.All(interfaces, i => Assert.False(string.IsNullOrEmpty(i.Name)));
            Assert.Equal(2, interfaces.Select(i => i.SerialNumber).Distinct().Count());
        }

        [Fact]
        public void CreateRefusesAChannelOutOfRange()
        {
            // Channels 2 and -1 fall outside the stub's range of 0 to 1, and Create throws
            // KvaserException instead of returning an error code.
            Assert.Throws<KvaserException>(() => KvaserCanInterface.Create("none", 2, 0));
            Assert.Throws<KvaserException>(() => KvaserCanInterface.Create("none", -1, 0));
        }

        [Fact]
        public void ClassicAndFDFramesReachTheOtherChannelWithTheirFlags()
        {
            Connect(interfaces[0], new CanFDInterfaceConfig { DataPhaseBaudRate = 2000000 });
            // The receiver uses the non-ISO type while the sender keeps the default. The stub
            // ignores open flags, so the mismatch does not block delivery here.
            BlockingCollection<FrameBase> received = Connect(interfaces[1], new CanFDInterfaceConfig { DataPhaseBaudRate = 2000000, FDType = FDType.FDType_NonISO });

            // A remote frame with three data bytes: the stub copies the data and flags as written,
            // so both are checked on arrival.
            Assert.Equal(InterfaceResult.Success, interfaces[0].TransmitFrame(new CanFrame(0x123, new byte[] { 1, 2, 3 }) { IsRemote = true }));
            Assert.Equal(InterfaceResult.Success, interfaces[0].TransmitFrame(new CanFDFrame(0x1ABCDEF, new byte[12], 0, 0) { IsExtended = true, BitRateSwitch = true }));

            // The stub queues frames per handle in the order they were written, so the classic
            // frame must come first.
            CanFrame classic = Assert.IsType<CanFrame>(Next(received));
            Assert.Equal(0x123, classic.Identifier);
            Assert.Equal(new byte[] { 1, 2, 3 }, classic.Data);
            Assert.True(classic.IsRemote);
            Assert.False(classic.IsExtended);
            CanFDFrame fd = Assert.IsType<CanFDFrame>(Next(received));
            Assert.Equal(0x1ABCDEF, fd.Identifier);
            Assert.Equal(12, fd.FrameLength);
            Assert.True(fd.IsExtended);
            Assert.True(fd.BitRateSwitch);
            // Both timestamps come from the stub's single stopwatch, so the later frame's
            // timestamp cannot be smaller.
            Assert.True(fd.Timestamp >= classic.Timestamp);
        }

        [Fact]
        public void TheSenderHearsItsOwnFramesOnlyWithTxEcho()
        {
            // In the stub, a frame never goes back to the handle that wrote it. It reaches another
            // bus-on handle of the same channel only while that handle's LocalEcho is on.
            BlockingCollection<FrameBase> withoutEcho = Connect(interfaces[0], new CanInterfaceConfig());
            BlockingCollection<FrameBase> withEcho = Connect(interfaces[1], new CanInterfaceConfig { TxEcho = true });

            // Expected result: channel 0 receives only frame 2, while channel 1 receives frame 1
            // and then its own frame 2.
            interfaces[0].TransmitFrame(new CanFrame(1, new byte[] { 1 }));
            interfaces[1].TransmitFrame(new CanFrame(2, new byte[] { 2 }));

            Assert.Equal(2, Next(withoutEcho).Identifier);
            Assert.Equal(1, Next(withEcho).Identifier);
            Assert.Equal(2, Next(withEcho).Identifier);
            // A 200 ms wait that returns null shows that channel 0 never heard its own frame.
            Assert.Null(Next(withoutEcho, 200));
        }

        [Fact]
        public void CallsOutOfOrderReturnTheirErrors()
        {
            IInterface canInterface = interfaces[0];

            // Calls made out of order return specific InterfaceResult codes rather than throwing.
            // These are Connect before Open, Disconnect before Connect, Close before Open, and a
            // second Open.
            Assert.Equal(InterfaceResult.ERROR_CHANNEL_NOT_OPEN, canInterface.Connect());
            Assert.Equal(InterfaceResult.ERROR_NOT_CONNECTED, canInterface.Disconnect());
            Assert.Equal(InterfaceResult.ERROR_CHANNEL_NOT_CLAIMED, canInterface.Close());
            Assert.Equal(InterfaceResult.Success, canInterface.Open());
            Assert.Equal(InterfaceResult.ERROR_CHANNEL_ALREADY_CLAIMED, canInterface.Open());
        }

        [Fact]
        public void ConfigurationCannotChangeWhileConnected()
        {
            Connect(interfaces[0], new CanInterfaceConfig());

            // Replacing the configuration while connected throws KvaserException, unlike the
            // out-of-order calls, which return error codes.
            Assert.Throws<KvaserException>(() => interfaces[0].Configuration = new CanInterfaceConfig());
        }

        [Fact]
        public void DisconnectTakesTheChannelOffTheBus()
        {
            Connect(interfaces[0], new CanInterfaceConfig());
            BlockingCollection<FrameBase> received = Connect(interfaces[1], new CanInterfaceConfig());

            // Disconnect takes the receiving channel off the bus but keeps it open, so the later
            // Close still succeeds.
            Assert.Equal(InterfaceResult.Success, interfaces[1].Disconnect());
            interfaces[0].TransmitFrame(new CanFrame(1, new byte[] { 1 }));

            Assert.False(interfaces[1].IsConnected);
            // The stub queues frames only for bus-on handles, so nothing arrives within 200 ms.
            Assert.Null(Next(received, 200));
            Assert.Equal(InterfaceResult.Success, interfaces[1].Close());
            Assert.False(interfaces[1].IsOpen);
        }

        [Fact]
        public void ResultTranslatorMapsTheStatuses()
        {
            // canERR_NOMSG, the stub's result when canReadWait times out, maps to ReadTimeout; the
            // two other error statuses tested map to Failure.
            Assert.Equal(InterfaceResult.Success, Canlib.canStatus.canOK.ResultTranslator());
            Assert.Equal(InterfaceResult.ReadTimeout, Canlib.canStatus.canERR_NOMSG.ResultTranslator());
            Assert.Equal(InterfaceResult.Failure, Canlib.canStatus.canERR_PARAM.ResultTranslator());
            Assert.Equal(InterfaceResult.Failure, Canlib.canStatus.canERR_INVHANDLE.ResultTranslator());
        }

        [Fact]
        public void KvaserValueThrowsForARateWithoutAConstant()
        {
            Assert.Equal(Canlib.canBITRATE_250K, BaudRate.Baud_250Kbit.KvaserValue());
            // 20000 bit/s has no BaudRate member and no CANlib constant. Assert.Throws<Exception>
            // passes only for that exact type, not for a subclass.
            Assert.Throws<Exception>(() => ((BaudRate)20000).KvaserValue());
        }
    }
}

/*
 * A driver-neutral view of one CAN channel. Open claims the channel, Connect puts it on the bus,
 * and Disconnect and Close undo those steps in reverse order. Received frames arrive through
 * FrameReceived, and the calls report errors as InterfaceResult codes.
 */
namespace TorvoTo.InterfaceDrivers.Common
{
    public interface IInterface
    {
        bool IsConnected { get; }

        bool IsOpen { get; }

        string Name { get; }

        int ChannelID { get; }

        long SerialNumber { get; }

        InterfaceConfigBase Configuration { get; set; }

        event FrameReceivedDelegate FrameReceived;

        InterfaceResult Open();

        InterfaceResult Connect();

        InterfaceResult Disconnect();

        InterfaceResult Close();

        InterfaceResult TransmitFrame(FrameBase frame, bool ignoreWriteSync = false);

        InterfaceResult TransmitWriteSync();
    }
}

/*
 * Exposes the IInterface members for a CAN channel: status properties, open/close and
 * connect/disconnect calls, frame transmission with a write-sync option, and a FrameReceived
 * event. Settings go through the Configuration property typed as InterfaceConfigBase, so either a
 * CanInterfaceConfig or a CanFDInterfaceConfig fits, and callers read the specific type back with
 * AsCanConfig or AsCanFDConfig. Each operation reports through an InterfaceResult rather than a
 * bool.
 */
using System;

namespace TorvoTo.InterfaceDrivers.Common
{
    public class CanInterface : IInterface
    {
        public bool IsConnected
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool IsOpen
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public string Name
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public int ChannelID
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public long SerialNumber
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Typed as the base config, so callers downcast with the Extensions helpers, which return
        /// null for a mismatched type.
        /// </summary>
        public InterfaceConfigBase Configuration
        {
            get
            {
                throw new NotImplementedException();
            }

            set
            {
                throw new NotImplementedException();
            }
        }

        public event FrameReceivedDelegate FrameReceived;

        public InterfaceResult Close()
        {
            throw new NotImplementedException();
        }

        public InterfaceResult Connect()
        {
            throw new NotImplementedException();
        }

        public InterfaceResult Disconnect()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Takes FrameBase, so CanFrame and CanFDFrame both fit this one signature.
        /// </summary>
        public InterfaceResult TransmitFrame(FrameBase frame, bool ignoreWriteSync = false)
        {
            throw new NotImplementedException();
        }

        public InterfaceResult TransmitWriteSync()
        {
            throw new NotImplementedException();
        }

        public InterfaceResult Open()
        {
            throw new NotImplementedException();
        }
    }
}

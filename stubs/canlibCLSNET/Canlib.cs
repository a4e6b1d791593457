// Stand-in for Kvaser's CANlib .NET API (canlibCLSNET), which can't be had here. It holds only the
// members the driver calls and runs a fixed number of virtual channels on one virtual bus, with no
// hardware: a frame written on a bus-on handle is queued for every other bus-on handle.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace canlibCLSNET
{
    public static class Canlib
    {
        public enum canStatus
        {
            canOK = 0,
            canERR_PARAM = -1,
            canERR_NOMSG = -2,
            canERR_NOTFOUND = -3,
            canERR_INVHANDLE = -4,
            canERR_NOT_ON_BUS = -5
        }

        public const int canBITRATE_1M = -1;
        public const int canBITRATE_500K = -2;
        public const int canBITRATE_250K = -3;
        public const int canBITRATE_125K = -4;
        public const int canBITRATE_100K = -5;
        public const int canBITRATE_83K = -6;
        public const int canBITRATE_62K = -7;
        public const int canBITRATE_50K = -8;
        public const int canBITRATE_10K = -9;

        public const int canFD_BITRATE_500K_80P = -1000;
        public const int canFD_BITRATE_1M_80P = -1001;
        public const int canFD_BITRATE_2M_80P = -1002;
        public const int canFD_BITRATE_4M_80P = -1003;

        public const int canOPEN_ACCEPT_VIRTUAL = 0x20;
        public const int canOPEN_CAN_FD = 0x400;
        public const int canOPEN_CAN_FD_NONISO = 0x800;

        public const int canDRIVER_SILENT = 1;

        public const int canCHANNELDATA_CARD_SERIAL_NO = 7;
        public const int canCHANNELDATA_CHANNEL_NAME = 13;

        private const int NumberOfVirtualChannels = 2;
        private const int LocalTxEcho = 32;

        private class Message
        {
            public int Id;
            public byte[] Data;
            public int Flags;
            public long Time;
        }

        private class Handle
        {
            public int Channel;
            public bool OnBus;
            public bool Silent;
            public bool LocalEcho = true;
            public Queue<Message> Received = new Queue<Message>();
        }

        private static readonly object bus = new object();
        private static readonly Dictionary<int, Handle> handles = new Dictionary<int, Handle>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static int nextHandle;

        /// <summary>
        /// Empty in this stub; the real CANlib call initializes the library and must come before
        /// other CANlib calls.
        /// </summary>
        public static void canInitializeLibrary()
        {
        }

        /// <summary>
        /// This stub always reports two virtual channels, whereas real CANlib counts the channels
        /// actually present.
        /// </summary>
        public static canStatus canGetNumberOfChannels(out int channelCount)
        {
            channelCount = NumberOfVirtualChannels;
            return canStatus.canOK;
        }

        public static canStatus canGetChannelData(int channel, int item, out object buffer)
        {
            buffer = null;
            if (channel < 0 || channel >= NumberOfVirtualChannels)
                return canStatus.canERR_NOTFOUND;
            switch (item)
            {
                case canCHANNELDATA_CHANNEL_NAME:
                    buffer = "Virtual CAN channel " + channel;
                    return canStatus.canOK;
                case canCHANNELDATA_CARD_SERIAL_NO:
                    buffer = 10001L + channel;
                    return canStatus.canOK;
                default:
                    return canStatus.canERR_PARAM;
            }
        }

        /// <summary>
        /// This stub ignores flags such as canOPEN_CAN_FD and canOPEN_ACCEPT_VIRTUAL, which real
        /// CANlib applies when opening the channel.
        /// </summary>
        public static int canOpenChannel(int channel, int flags)
        {
            if (channel < 0 || channel >= NumberOfVirtualChannels)
                return (int)canStatus.canERR_NOTFOUND;
            lock (bus)
            {
                handles.Add(nextHandle, new Handle { Channel = channel });
                return nextHandle++;
            }
        }

        public static canStatus canClose(int handle)
        {
            lock (bus)
            {
                if (!handles.Remove(handle))
                    return canStatus.canERR_INVHANDLE;
                Monitor.PulseAll(bus);
                return canStatus.canOK;
            }
        }

        /// <summary>
        /// This stub only checks the handle and ignores every timing argument, whereas real CANlib
        /// sets the bus bit timing from them.
        /// </summary>
        public static canStatus canSetBusParams(int handle, int freq, int tseg1, int tseg2, int sjw, int noSamp, int syncmode)
        {
            return Use(handle, false, h => { });
        }

        /// <summary>
        /// As with canSetBusParams, the stub ignores the CAN FD data-phase timing that real CANlib
        /// would apply.
        /// </summary>
        public static canStatus canSetBusParamsFd(int handle, int freq, int tseg1, int tseg2, int sjw)
        {
            return Use(handle, false, h => { });
        }

        public static canStatus canSetBusOutputControl(int handle, int drivertype)
        {
            return Use(handle, false, h => h.Silent = drivertype == canDRIVER_SILENT);
        }

        public static canStatus canIoCtl(int handle, int func, int val)
        {
            return Use(handle, false, h =>
            {
                if (func == LocalTxEcho)
                    h.LocalEcho = val != 0;
            });
        }

        public static canStatus canBusOn(int handle)
        {
            return Use(handle, false, h => h.OnBus = true);
        }

        public static canStatus canBusOff(int handle)
        {
            return Use(handle, false, h => h.OnBus = false);
        }

        public static canStatus canWrite(int handle, int id, byte[] msg, int dlc, int flag)
        {
            return Use(handle, true, writer =>
            {
                if (writer.Silent)
                    return;
                byte[] data = new byte[dlc];
                Array.Copy(msg, data, dlc);
                long time = clock.Elapsed.Ticks / 10;
                foreach (Handle reader in handles.Values)
                {
                    if (reader != writer && reader.OnBus && (reader.Channel != writer.Channel || reader.LocalEcho))
                        reader.Received.Enqueue(new Message { Id = id, Data = data, Flags = flag, Time = time });
                }
                Monitor.PulseAll(bus);
            });
        }

        /// <summary>
        /// Frames reach the other handles as they are written, so nothing is left to wait for.
        /// </summary>
        public static canStatus canWriteSync(int handle, long timeout)
        {
            return Use(handle, true, h => { });
        }

        public static canStatus canReadWait(int handle, out int id, byte[] msg, out int dlc, out int flag, out long time, long timeout)
        {
            Message message = null;
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
            canStatus status = Use(handle, true, h =>
            {
                TimeSpan left;
                while (h.Received.Count == 0 && handles.ContainsKey(handle) && (left = end - DateTime.UtcNow) > TimeSpan.Zero)
                    Monitor.Wait(bus, left);
                if (h.Received.Count > 0)
                    message = h.Received.Dequeue();
            });
            id = message?.Id ?? 0;
            dlc = message?.Data.Length ?? 0;
            flag = message?.Flags ?? 0;
            time = message?.Time ?? 0;
            if (status != canStatus.canOK)
                return status;
            if (message == null)
                return canStatus.canERR_NOMSG;
            Array.Copy(message.Data, msg, dlc);
            return canStatus.canOK;
        }

        public static canStatus canGetErrorText(canStatus err, out string msg)
        {
            switch (err)
            {
                case canStatus.canOK:
                    msg = "No error";
                    break;
                case canStatus.canERR_PARAM:
                    msg = "Error in parameter";
                    break;
                case canStatus.canERR_NOMSG:
                    msg = "No messages available";
                    break;
                case canStatus.canERR_NOTFOUND:
                    msg = "Specified channel not found";
                    break;
                case canStatus.canERR_INVHANDLE:
                    msg = "Handle is invalid";
                    break;
                case canStatus.canERR_NOT_ON_BUS:
                    msg = "Handle is not on bus";
                    break;
                default:
                    msg = "Unknown error (" + (int)err + ")";
                    return canStatus.canERR_PARAM;
            }
            return canStatus.canOK;
        }

        private static canStatus Use(int handle, bool needsBusOn, Action<Handle> action)
        {
            lock (bus)
            {
                Handle h;
                if (!handles.TryGetValue(handle, out h))
                    return canStatus.canERR_INVHANDLE;
                if (needsBusOn && !h.OnBus)
                    return canStatus.canERR_NOT_ON_BUS;
                action(h);
                return canStatus.canOK;
            }
        }
    }
}

/*
 * Wraps one Kvaser channel as an IInterface through the canlib .NET API, with a fixed life cycle:
 * Create, Open, Connect, then Disconnect and Close. Open claims channelHandle, which carries the
 * bus parameters, bus on/off and every transmit. Connect goes bus-on with that handle and starts a
 * background thread that opens a second handle, listenerHandle, and polls it for received frames.
 * Received frames reach subscribers through the FrameReceived event, and read failures reach them
 * through ReadError; both are invoked on that thread. Connect and the listener thread share
 * _connectEvent and _listenerException so that start-up success or failure reaches the caller, and
 * Disconnect stops the loop through the cancellation token.
 */
using TorvoTo.InterfaceDrivers.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using canlibCLSNET;

namespace TorvoTo.InterfaceDrivers.Kvaser
{
    public class KvaserCanInterface : IInterface
    {
        /// <summary>
        /// Replaced by a new thread in StartListener on every Connect; TerminateListener joins
        /// whichever thread this field holds at that moment.
        /// </summary>
        Thread listenerThread;
        private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();
        public static KvaserInterfaceFactory Factory = new KvaserInterfaceFactory();
        /// <summary>
        /// Second canlib handle on the same channel, opened and closed only inside Listener on the
        /// background thread; -1 whenever no listener handle is held.
        /// </summary>
        private int listenerHandle;

        /// <summary>
        /// Handle from Open, used for bus parameters, bus on/off, WriteSync and every write; a
        /// negative value means the channel is not claimed, which Open, Connect and Close test.
        /// </summary>
        private int channelHandle;

        /// <summary>
        /// Replaced in StartListener before each thread start, because a source once cancelled by
        /// TerminateListener or by the loop stays cancelled, and reusing it would end the next
        /// listener loop at once.
        /// </summary>
        private CancellationTokenSource tokenSource;

        private CancellationToken cancelToken;

        /// <summary>
        /// Set on the listener thread when Listener throws a KvaserException during start-up, then
        /// rethrown by Connect after its wait; cleared before each start.
        /// </summary>
        private KvaserException _listenerException;
        /// <summary>
        /// Depending on the configuration, this will either be a CanInterfaceConfig or CanFDInterfaceConfig
        /// </summary>
        private InterfaceConfigBase _configuration;

        /// <summary>
        /// This creates an event handle to signify when the channel has been opened in the background thread.
        /// </summary>
        private EventWaitHandle _connectEvent;

        private EventWaitHandle _transmitSyncEvent;


        private EventWaitHandle _writeEvent;

        /// <summary>
        /// Backing delegate for FrameReceived; null while no handler is subscribed, which is why
        /// the listener invokes it with ?.Invoke.
        /// </summary>
        private FrameReceivedDelegate frameReceived = null;

        /// <summary>
        /// Public field invoked on the listener thread with each read status that is not
        /// canERR_NOMSG and not listed in IgnoredReadErrors.
        /// </summary>
        public Action<InterfaceError> ReadError;

        public event FrameReceivedDelegate FrameReceived
        {
            add
            {
                // Lock-free subscribe: combine the handler with a snapshot and publish the result
                // only if the field still holds that snapshot. If another thread swapped the field
                // in between, CompareExchange returns the newer value and the loop retries with
                // it.
                FrameReceivedDelegate newHandler = this.frameReceived;
                FrameReceivedDelegate prevHandler;
                do
                {
                    prevHandler = newHandler;
                    FrameReceivedDelegate upd = (FrameReceivedDelegate)Delegate.Combine(prevHandler, value);
                    newHandler = System.Threading.Interlocked.CompareExchange(ref this.frameReceived, upd, prevHandler);
                }
                while (newHandler != prevHandler);
            }
            remove
            {
                // Same compare-and-swap retry as add; removing a handler that was never added
                // leaves the delegate unchanged.
                FrameReceivedDelegate newHandler = this.frameReceived;
                FrameReceivedDelegate prevHandler;
                do
                {
                    prevHandler = newHandler;
                    FrameReceivedDelegate upd = (FrameReceivedDelegate)Delegate.Remove(prevHandler, value);
                    newHandler = System.Threading.Interlocked.CompareExchange(ref this.frameReceived, upd, prevHandler);
                }
                while (newHandler != prevHandler);
            }
        }

        private bool _isConnected;

        public bool IsConnected
        {
            get { return _isConnected; }
            private set { _isConnected = value; }
        }

        private string _name;

        public string Name
        {
            get { return _name; }
            private set { _name = value; }
        }

        private int _channelID;

        public int ChannelID
        {
            get { return _channelID; }
            private set { _channelID = value; }
        }

        private long _serialNumber;

        public long SerialNumber
        {
            get { return _serialNumber; }
            private set { _serialNumber = value; }
        }

        public InterfaceConfigBase Configuration
        {
            get { return _configuration; }
            set
            {
                // Bus settings are read from this field in Open, Connect and Listener, so a change
                // while connected is refused with an exception.
                if (this.IsConnected)
                    throw new KvaserException("Cannot set configuration on interface when connected!", this);
                _configuration = value;
            }
        }

        /// <summary>
        /// Starts as a fresh KvaserSystemConfig; Connect reads UsbThrottle from it.
        /// </summary>
        private KvaserSystemConfig _systemConfiguration = new KvaserSystemConfig();

        /// <summary>
        /// System configuration for Kvaser Channel. You must set this before calling open or connect.
        /// </summary>
        public KvaserSystemConfig SystemConfiguration
        {
            get { return _systemConfiguration; }
            set { _systemConfiguration = value; }
        }

        /// <summary>
        /// Read status codes that the listener drops instead of passing to ReadError; the
        /// constructor starts it empty.
        /// </summary>
        private List<InterfaceError> _ignoredReadErrors;

        public List<InterfaceError> IgnoredReadErrors
        {
            get { return _ignoredReadErrors; }
            set { _ignoredReadErrors = value; }
        }

        /// <summary>
        /// CanConfig and CanFDConfig view the one _configuration field through an 'as' cast, so
        /// each returns null when the stored object is not of its type; both setters overwrite that
        /// same field.
        /// </summary>
        private CanInterfaceConfig CanConfig
        {
            get { return _configuration as CanInterfaceConfig; }
            set { _configuration = value; }
        }

        private CanFDInterfaceConfig CanFDConfig
        {
            get { return _configuration as CanFDInterfaceConfig; }
            set { _configuration = value; }
        }

        private bool _isOpen;

        public bool IsOpen
        {
            get { return _isOpen; }
            private set { _isOpen = value; }
        }

        public static KvaserCanInterface Create(string name, int id, long serialNumber)
        {
            // Valid ids run from 0 up to one less than the factory's NumberOfChannels. With 2
            // channels, ids 0 and 1 pass, while 2 or -1 throw before any handle or thread exists.
            if (id >= KvaserInterfaceFactory.NumberOfChannels || id < 0)
                throw new KvaserException(String.Format("Channel ID: {0} is not a valid Kvaser channel!", id));

            return new KvaserCanInterface(name, id, serialNumber);
        }

        private KvaserCanInterface(string name, int index, long serialNumber)
        {
            // -1 in both handles marks nothing claimed; Open, Connect and Close depend on this
            // starting value.
            listenerHandle = -1;
            channelHandle = -1;
            _writeEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

            canlibCLSNET.Canlib.canInitializeLibrary();
            Name = name;
            ChannelID = index;
            SerialNumber = serialNumber;
            IgnoredReadErrors = new List<InterfaceError>();
            // The default configuration is classic CAN, so without assigning Configuration the
            // channel opens without either FD flag.
            _configuration = new CanInterfaceConfig();
            _connectEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

            tokenSource = new CancellationTokenSource();
            cancelToken = tokenSource.Token;
            listenerThread = new Thread(Listener);
            listenerThread.IsBackground = true;

            _transmitSyncEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        }

        /*
        * Using the baud rate values instead of converting to a Kvaser enumeration constant allows a standard implementation
        * for setting the baudrate for both peak and kvaser.
        */
        public int TranslateBaudRateToKvaserEnum(int bitrate)
        {
            // Known rates map to canlib's predefined bit-rate constants. Any other value is
            // returned unchanged, so 33333 reaches canSetBusParams as 33333.
            switch (bitrate)
            {
                case 10000: return canlibCLSNET.Canlib.canBITRATE_10K;
                case 83000: return canlibCLSNET.Canlib.canBITRATE_83K;
                case 62000: return canlibCLSNET.Canlib.canBITRATE_62K;
                case 100000: return canlibCLSNET.Canlib.canBITRATE_100K;
                case 125000: return canlibCLSNET.Canlib.canBITRATE_125K;
                case 250000: return canlibCLSNET.Canlib.canBITRATE_250K;
                case 500000: return canlibCLSNET.Canlib.canBITRATE_500K;
                case 1000000: return canlibCLSNET.Canlib.canBITRATE_1M;
                default:
                    return bitrate;
            }
        }
        public int TranslateFdBaudRateToKvaserEnum(int bitrate)
        {
            // Data-phase rates map to canlib's predefined FD constants, and 8000000 maps to a
            // fixed code. A rate not listed is returned unchanged, so 3000000 stays 3000000.
            switch (bitrate)
            {
                case 500000: return canlibCLSNET.Canlib.canFD_BITRATE_500K_80P;
                case 1000000: return canlibCLSNET.Canlib.canFD_BITRATE_1M_80P;
                case 2000000: return canlibCLSNET.Canlib.canFD_BITRATE_2M_80P;
                case 4000000: return canlibCLSNET.Canlib.canFD_BITRATE_4M_80P;
                case 8000000: return -1004;
                default:
                    return bitrate;
            }
        }
        public InterfaceResult Open()
        {
            _log.Info("Opening Kvaser interface: " + ToString() + "...");

            // A non-negative channelHandle means the channel is already claimed, so a second Open
            // returns an error instead of opening another handle.
            if (channelHandle < 0)
            {
                // The accept-virtual flag is always passed. An FD configuration adds the non-ISO
                // FD flag for FDType_NonISO and the ISO FD flag otherwise. Listener opens its
                // handle with the same expression, so both handles agree.
                channelHandle = canlibCLSNET.Canlib.canOpenChannel(ChannelID, (this._configuration is CanFDInterfaceConfig) ? canlibCLSNET.Canlib.canOPEN_ACCEPT_VIRTUAL + (CanFDConfig.FDType == FDType.FDType_NonISO ? canlibCLSNET.Canlib.canOPEN_CAN_FD_NONISO : canlibCLSNET.Canlib.canOPEN_CAN_FD) : canlibCLSNET.Canlib.canOPEN_ACCEPT_VIRTUAL);
                // On failure channelHandle keeps the negative status code, which still counts as
                // unclaimed, so Open can be called again.
                if (channelHandle < (int)canlibCLSNET.Canlib.canStatus.canOK)
                {
                    _log.Debug("Opening Kvaser interface: " + ToString() + " Failed to claim RX Channel");
                    return InterfaceResult.ERROR_CHANNEL_CLAIM_FAILED;
                }

                if (_configuration.SilentMode)
                {
                    // Silent mode is set right after the claim. On failure the handle is closed
                    // and reset to -1, which returns the object to its unopened state.
                    canlibCLSNET.Canlib.canStatus kvStat = canlibCLSNET.Canlib.canSetBusOutputControl(channelHandle, canlibCLSNET.Canlib.canDRIVER_SILENT);
                    if (kvStat < canlibCLSNET.Canlib.canStatus.canOK)
                    {
                        canlibCLSNET.Canlib.canClose(channelHandle);
                        channelHandle = -1;
                        _log.Error("Opening Kvaser interface: " + ToString() + " Failed to claim Canlib.");
                        return kvStat.ResultTranslator();
                    }
                }
            }
            else
            {
                _log.Error(String.Format("Opening Kvaser interface: {0} Failed to claim Channel as it has already been claimed. ({1})", ToString(), InterfaceResult.ERROR_CHANNEL_ALREADY_CLAIMED));
                return InterfaceResult.ERROR_CHANNEL_ALREADY_CLAIMED;
            }


            IsOpen = true;
            _log.Info("Opening Kvaser interface: " + ToString() + " OPEN");

            return InterfaceResult.ERROR_OK;
        }

        
        public InterfaceResult Connect()
        {
            _log.Info("Connecting Kvaser interface: " + ToString() + " {Configuration}");
            // A second Connect throws, whereas the not-open case below returns a result code.
            if (IsConnected)
                throw new KvaserException("Connect was called twice on the same channel!", this);
            if (channelHandle >= 0)
            {
             
                // A failure here returns with the channel still claimed but not bus-on and
                // IsConnected still false.
                canlibCLSNET.Canlib.canStatus kvStat = canlibCLSNET.Canlib.canSetBusParams(channelHandle, TranslateBaudRateToKvaserEnum(CanConfig.BaudRate),
                                                                                            CanConfig.Tseg1, CanConfig.Tseg2, CanConfig.SynchronizationJumpWidth, CanConfig.NoSamp, 0);
                if (kvStat < canlibCLSNET.Canlib.canStatus.canOK)
                {
                    _log.Error(String.Format("Connecting Kvaser interface: {0} ERROR {1}", ToString(), kvStat));
                    return kvStat.ResultTranslator();
                }

                // When SystemConfiguration is null, the lifted comparison is false and the step is
                // skipped. A failing ioctl is only logged, and Connect carries on.
                if (SystemConfiguration?.UsbThrottle >= 0)
                {
                    kvStat = canlibCLSNET.Canlib.canIoCtl(channelHandle, 41, SystemConfiguration.UsbThrottle);
                    if (kvStat < canlibCLSNET.Canlib.canStatus.canOK)
                        _log.Error(String.Format("Connecting Kvaser interface: {0} Failed to claim Set USB throttle {1}", ToString(), kvStat));
                }

                // FD data-phase timing is set after the arbitration parameters and before bus on.
                if (this._configuration is CanFDInterfaceConfig)
                {
                    kvStat = canlibCLSNET.Canlib.canSetBusParamsFd(channelHandle, TranslateFdBaudRateToKvaserEnum(CanFDConfig.DataPhaseBaudRate),
                                                                                            CanFDConfig.Tseg1_FD, CanFDConfig.Tseg2_FD, CanFDConfig.SynchronizationJumpWidth_FD);
                    if (kvStat < canlibCLSNET.Canlib.canStatus.canOK)
                    {
                        _log.Error(String.Format("Connecting Kvaser interface: {0} Failed to claim Set Bus params FD {1}", ToString(), kvStat));
                        return kvStat.ResultTranslator();
                    }
                }
                kvStat = canlibCLSNET.Canlib.canBusOn(channelHandle);
                if (kvStat < canlibCLSNET.Canlib.canStatus.canOK)
                {
                    _log.Error(String.Format("Connecting Kvaser interface: Failed to claim BusOn {0}", kvStat));
                    return kvStat.ResultTranslator();
                }
                // Set before StartListener, because Listener only takes its normal path when
                // IsConnected is already true.
                IsConnected = true;
                // Create background thread which manages the read/write operations of the driver
                try
                {
                    StartListener();
                }
                catch (ThreadStateException exception)
                {
                    // A ThreadStateException from starting the thread is rewrapped as a
                    // KvaserException.
                    throw new KvaserException("Bad Thread state: ", exception);

                }
                // Connect runs StartListener, then blocks until the listener has opened its own
                // handle and gone bus-on, or has failed to and handed over its exception.
                // Wait for the background thread to signal that the channel is ready.
                _connectEvent.WaitOne();
                _connectEvent.Reset();
                // IsConnected was already reset to false on the listener thread, so a later
                // Connect is not refused as a second call.
                if (_listenerException != null)
                    throw _listenerException;
            }
            else
            {
                _log.Error("Connecting Kvaser interface: {0} The Kvaser interface has not been opened. Please call open.", this);
                return InterfaceResult.ERROR_CHANNEL_NOT_OPEN;
            }
            _log.Info("Connecting Kvaser interface: " + ToString() + " Connected" );
            return InterfaceResult.ERROR_OK;
        }

        public InterfaceResult Disconnect()
        {
            _log.Info("Disconnecting Kvaser interface: " + ToString() + " Disconnecting" );

            if (!IsConnected)
            {
                _log.Error("Disconnecting Kvaser interface: {0} Cannot Disconnect Socket as it is not connected!", this);
                return InterfaceResult.ERROR_NOT_CONNECTED;
            }
            // The listener must stop and release listenerHandle before channelHandle goes bus-off.
            TerminateListener();

            // A bus-off failure is only logged. The call still returns ERROR_OK, with IsConnected
            // false.
            canlibCLSNET.Canlib.canStatus kvStat = canlibCLSNET.Canlib.canBusOff(channelHandle);
            if (kvStat < canlibCLSNET.Canlib.canStatus.canOK)
            {
                // Unable to stop the driver
                _log.Info(String.Format("Disconnecting Kvaser interface: {0} Unable to Close Channel {1}", ToString(), kvStat));
            }
            IsConnected = false;
            _log.Info("Disconnecting Kvaser interface: " + ToString() + " Disconnected" );
            return InterfaceResult.ERROR_OK;
        }

        public InterfaceResult Close()
        {
            _log.Info("Closing Kvaser interface: " + ToString() + " Closy" );
            // Close needs only a claimed handle; IsConnected is not consulted.
            if (channelHandle < 0)
            {
                _log.Error("Closing Kvaser interface: RX Channel Could not be closed as it is not open!" );
                return InterfaceResult.ERROR_CHANNEL_NOT_CLAIMED;
            }

            // channelHandle is reset to -1 only when the close succeeds, so a failed close can be
            // retried. IsOpen stays true in that case.
            canlibCLSNET.Canlib.canStatus kvStat = canlibCLSNET.Canlib.canClose(channelHandle);

            if (kvStat < canlibCLSNET.Canlib.canStatus.canOK)
            {
                _log.Error("Closing Kvaser interface: ERROR Code = " + kvStat);
                return kvStat.ResultTranslator();
            }
            else
            {
                channelHandle = -1;
            }

            IsOpen = false;
            _log.Info("Closing Kvaser interface: " + ToString() + " CLOSED Kvaser interface" );
            return InterfaceResult.ERROR_OK;
        }

        public InterfaceResult TransmitWriteSync()
        {

            // Blocks up to CanConfig.WriteTimeout while frames queued on channelHandle are sent. A
            // failure's text is logged, and the translated status is returned rather than thrown.
            canlibCLSNET.Canlib.canStatus kvStat = canlibCLSNET.Canlib.canWriteSync(channelHandle, CanConfig.WriteTimeout);

            if (kvStat < canlibCLSNET.Canlib.canStatus.canOK)
            {
                string errormsg;
                canlibCLSNET.Canlib.canGetErrorText(kvStat, out errormsg);
                _log.Error("Transmit Message : Transmit WriteSync - Error : " + errormsg);
            }

            return kvStat.ResultTranslator();
        }

        public InterfaceResult TransmitFrame(FrameBase frame, bool ignoreWriteSync = false)
        {
            // Frames always go out on channelHandle, not on the listener's handle. The flags come
            // from the CanFDFrame or CanFrame overload, chosen by the frame's runtime type.
            canlibCLSNET.Canlib.canStatus kvStat = canlibCLSNET.Canlib.canWrite(channelHandle, frame.Identifier, frame.Data, frame.FrameLength, 
                                                        (frame is CanFDFrame) ? Helper.GetKvaserFlags(frame as CanFDFrame) : Helper.GetKvaserFlags(frame as CanFrame));
            // A write failure throws, whereas a WriteSync failure comes back as a result code.
            if (kvStat < canlibCLSNET.Canlib.canStatus.canOK)
            {
                string errormsg;
                canlibCLSNET.Canlib.canGetErrorText(kvStat, out errormsg);
                throw new KvaserException("Transmit Message : Write - Error : " + errormsg + "!");
            }
            // With ignoreWriteSync the call returns once the frame is queued; otherwise it also
            // waits through TransmitWriteSync.
            if (ignoreWriteSync)
            {
                return kvStat.ResultTranslator();
            }
            else
                return TransmitWriteSync();
        }

        private void Listener()
        {
            // The normal path requires Open's handle and IsConnected, which Connect sets before it
            // starts this thread.
            if (channelHandle >= 0 && IsConnected)
            {
                _log.Info("Starting Kvaser Listener Thread for channel: " + ToString() + "...");

                // Open one more handle to the channel for the receiving

                listenerHandle = canlibCLSNET.Canlib.canOpenChannel(ChannelID, (this._configuration is CanFDInterfaceConfig) ? canlibCLSNET.Canlib.canOPEN_ACCEPT_VIRTUAL + (CanFDConfig.FDType == FDType.FDType_NonISO ? canlibCLSNET.Canlib.canOPEN_CAN_FD_NONISO : canlibCLSNET.Canlib.canOPEN_CAN_FD) : canlibCLSNET.Canlib.canOPEN_ACCEPT_VIRTUAL);
                // This throw and the ones below are caught by StartListener's wrapper, which
                // stores them for the waiting Connect.
                if (listenerHandle < 0)
                {
                    throw new KvaserException("Failed to claim Listener TX Channel!", this);
                }

                canlibCLSNET.Canlib.canStatus kvStat = canlibCLSNET.Canlib.canBusOn(listenerHandle);
                if (kvStat < canlibCLSNET.Canlib.canStatus.canOK)
                {
                    // listenerHandle is closed and reset before throwing, so Disconnect and a later
                    // Connect never see a stale value.
                    canlibCLSNET.Canlib.canClose(listenerHandle);
                    listenerHandle = -1;
                    throw new KvaserException("Failed to open TX Channel: ", kvStat, this, null);
                }

                // Setup the notification for the TX events if we want them.

                if (!CanConfig.TxEcho)
                {
                    // This ioctl is sent only when TxEcho is off. On failure the handle is taken
                    // bus-off and closed, and a bus-off failure is attached as the inner
                    // exception.
                    kvStat = canlibCLSNET.Canlib.canIoCtl(listenerHandle, 32, 0);
                    if (kvStat < canlibCLSNET.Canlib.canStatus.canOK)
                    {
                        canlibCLSNET.Canlib.canStatus busOffStatus = canlibCLSNET.Canlib.canBusOff(listenerHandle);
                        canlibCLSNET.Canlib.canClose(listenerHandle);
                        listenerHandle = -1;
                        throw new KvaserException("Failed to claim TXACK Channel", kvStat, this,
                            (busOffStatus < canlibCLSNET.Canlib.canStatus.canOK) ? new KvaserException("Failed to take TX Channel off the bus", busOffStatus, this, null) : null);
                    }
                }

                canlibCLSNET.Canlib.canIoCtl(listenerHandle, 6, 1);

                // Connect blocks on this event, so it must only be set after listenerHandle is on
                // the bus and configured. If one of the throws above happens first,
                // StartListener's thread sets it instead.
                _connectEvent.Set();
                // The token is checked once per iteration. Because canReadWait returns within 50
                // ms when no frame arrives, cancellation is seen within about that time plus
                // handler time.
                while (!cancelToken.IsCancellationRequested)
                {
                    try
                    {

                        int id;
                        // 64 bytes is the largest CAN FD payload, so the buffer fits any frame; a
                        // new one is allocated for each read.
                        byte[] msg = new byte[64];
                        long time;
                        int flags;
                        int blength;

                        // canERR_NOMSG after 50 ms without a frame is the usual idle result, and
                        // it is handled silently below.
                        kvStat = canlibCLSNET.Canlib.canReadWait(listenerHandle, out id, msg, out blength, out flags, out time, 50 /*ms*/);

                        if (kvStat >= canlibCLSNET.Canlib.canStatus.canOK)
                        {
                            // The copy is trimmed to the reported length, so an 8-byte classic
                            // frame yields an 8-byte array taken from the 64-byte buffer.
                            byte[] buffer = new byte[blength];
                            Array.Copy(msg, buffer, blength);
                            FrameBase frame;
                            // The FDF flag from the read picks the frame type and the matching
                            // ResolveKvaserFlags overload.
                            if (((Helper.Flags)flags).HasFlag(Helper.Flags.FDF))
                            {
                                frame = new CanFDFrame(id, buffer, time, flags);
                                Helper.ResolveKvaserFlags(frame as CanFDFrame, flags);
                            }
                            else
                            {
                                frame = new CanFrame(id, buffer, time, flags);
                                Helper.ResolveKvaserFlags(frame as CanFrame, flags);
                            }
                            // Handlers run synchronously on this thread. A slow handler delays the
                            // next read, and an exception thrown by one ends the loop through the
                            // catch below.
                            frameReceived?.Invoke(frame);
                        }
                        else if (kvStat != canlibCLSNET.Canlib.canStatus.canERR_NOMSG && !this.IgnoredReadErrors.Contains((InterfaceError)kvStat))
                        {
                            // The canStatus value is cast directly to InterfaceError.
                            ReadError?.Invoke((InterfaceError)kvStat);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any exception from a handler or frame construction is logged and cancels
                        // the token. That ends the loop, and the bus-off below still runs for
                        // listenerHandle.
                        _log.Error(exception, "Kvaser Listener Thread for channel: " + ToString() + " stopped on an exception");
                        tokenSource.Cancel();
                    }
                }
                // Close channels.
                kvStat = canlibCLSNET.Canlib.canBusOff(listenerHandle);
                canlibCLSNET.Canlib.canClose(listenerHandle);
                listenerHandle = -1;
                if (kvStat < canlibCLSNET.Canlib.canStatus.canOK)
                {
                    _log.Error(String.Format("Kvaser Listener Thread for channel: {0} Failed to taken down connection! {1}", ToString(), kvStat));
                }
            }
            else
            {
                // Failure branch: it cancels the token and throws when no channel was opened.
                // StartListener turns that throw into a stored exception for Connect.
                tokenSource.Cancel();
                listenerHandle = -1;
                if (channelHandle < 0)
                    throw new KvaserException("Failed to open channel before calling connect!", this);
                else if (IsConnected)
                    throw new KvaserException("Connect was called twice on the same channel!", this);
            }
            _log.Info("Thread Complete: Kvaser Listener Thread {" + this.ToString() + "} for Channel {Channel_ID}" );
            // Reached both when the loop ends normally and when the failure branch does not throw,
            // so IsConnected drops to false in either case.
            IsConnected = false;
        }

        /// <summary>
        /// This terminates the listener thread used to managed the reading and writing operations of the driver. 
        /// </summary>
        public void TerminateListener()
        {
            // Cancel first so the loop leaves on its next check. Then wait up to two seconds
            // before aborting a thread that is still running.
            tokenSource.Cancel();
            if (listenerThread.IsAlive)
            {
                listenerThread.Join(TimeSpan.FromSeconds(2.0));
                if (listenerThread.IsAlive)
                    listenerThread.Abort();
            }
        }
        public void StartListener()
        {
            // A listener that fails to come up leaves its exception for the waiting Connect rather
            // than ending the process.
            listenerThread = new Thread(() =>
            {
                // Only KvaserException is caught. Its handler wakes the waiting Connect by setting
                // _connectEvent, which Listener would otherwise set once start-up succeeds.
                try
                {
                    Listener();
                }
                catch (KvaserException exception)
                {
                    _listenerException = exception;
                    IsConnected = false;
                    _connectEvent.Set();
                }
            });
            listenerThread.IsBackground = true;
            // The old exception is cleared and a new token source is made before Start, so the
            // thread and Connect see this attempt's state rather than a previous run's.
            _listenerException = null;
            tokenSource = new CancellationTokenSource();
            cancelToken = tokenSource.Token;

            listenerThread.Start();
        }

        /// <summary>
        /// This function outputs the string description of the CAN interface.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // For example, name "Bench", channel 1 and serial 12345 give "Bench - Channel 1  (SN
            // 12345)", which most log lines in this class embed.
            return String.Format("{0} - Channel {1}  (SN {2})", Name, ChannelID, SerialNumber);
        }
    }
}

/*
 * Drives a device over a Kvaser CAN interface using an ASCII line protocol. Each command gets a
 * carriage return, is cut into frames of at most 8 bytes and is sent with identifier 0x501. The
 * reply is rebuilt from frames with identifier 0x481. The receive callback fills receiveBuffer,
 * the send methods clear it, and WaitForResponse polls it until the end marker shows or 10 s pass.
 * Port must be set before any call that touches the interface.
 */
using TorvoTo.InterfaceDrivers.Common;
using TorvoTo.InterfaceDrivers.Kvaser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using Timer = System.Timers.Timer;

namespace IxbeNia.Ports
{
    public class CAN : ModelBase, IPort
    {
        #region Constructor

        /// <summary>
        /// ProgressMax starts at double.MaxValue, the idle value UploadFirmware restores when it
        /// ends. The timeout and bit timing go into config, which the Port setter hands to each
        /// interface; BaudRate writes through to config as an int.
        /// </summary>
        public CAN()
        {
            progressMax = double.MaxValue;
            receiveBuffer = string.Empty;

            config = new CanInterfaceConfig();
            config.WriteTimeout = 5000;
            this.BaudRate = BaudRate._500K;
            config.Tseg1 = 5;
            config.Tseg2 = 2;
            config.SynchronizationJumpWidth = 2;
        }

        #endregion


        #region Properties

        public object Port
        {
            get => port;
            set
            {
                // A null value is ignored and keeps the previous interface; a non-null value of
                // any other type throws InvalidCastException on the cast.
                if(value == null) return;

                port = (KvaserCanInterface)value;
                port.Configuration = config;
                // Received frames reach HandleFrame through this handler; ReadError is assigned,
                // so it replaces any earlier delegate rather than adding to it.
                port.FrameReceived += OnFrameReceived;
                port.ReadError = OnReadError;
                OnPropertyChanged(nameof(Connected));
            }
        }

        private KvaserCanInterface port;

        public BaudRate BaudRate
        {
            get => (BaudRate)config.BaudRate;
            set
            {
                config.BaudRate = (int)value;
                OnPropertyChanged(nameof(BaudRate));
            }
        }

        public bool Connected => port?.IsConnected ?? false;

        public double Progress
        {
            get => progress;
            private set
            {
                progress = value;
                OnPropertyChanged(nameof(Progress));
            }
        }
        private double progress;

        public double ProgressMax
        {
            get => progressMax;
            private set
            {
                progressMax = value;
                OnPropertyChanged(nameof(ProgressMax));
            }
        }
        private double progressMax;

        public bool Uploading
        {
            get => uploading;
            private set
            {
                uploading = value;
                OnPropertyChanged(nameof(Uploading));
            }
        }
        private bool uploading;

        private string receiveBuffer;
        private CanInterfaceConfig config;

        public string PortName => port.Name;

        #endregion


        #region Methods

        /// <summary>
        /// Opens and connects only when not yet connected, so a second call does not reopen;
        /// Connected is announced either way.
        /// </summary>
        public void Connect()
        {
            if(port.IsConnected == false)
            {
                port.Open();
                port.Connect();
            }

            OnPropertyChanged(nameof(Connected));
        }

        /// <summary>
        /// Exceptions from disconnecting or closing are swallowed, and Connected is raised in every
        /// case, so callers such as OnReadError and UploadFirmware's cleanup go on after a failure
        /// here.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                port.Disconnect();
                port.Close();
            }
            catch { }
            finally { OnPropertyChanged(nameof(Connected)); }
        }

        /// <summary>
        /// Sends four reads in a fixed order, each waiting for its own reply. Each reply loses its
        /// last four characters before DeviceInfo sees it, so a 10-character reply passes its first
        /// 6. The check runs only after that parse, and a reply under four characters throws
        /// ArgumentOutOfRangeException from Substring.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            var deviceInfo = new DeviceInfo();

            var response = SendCommand(Cmnds.Read.Configuration);
            deviceInfo.SetConfiguration(response.Substring(0, response.Length - 4));
            ResponseException.Check(response);

            response = SendCommand(Cmnds.Read.SerialNumber);
            deviceInfo.SerialNumber = response.Substring(0, response.Length - 4);
            ResponseException.Check(response);

            response = SendCommand(Cmnds.Read.Hardware);
            deviceInfo.SetHwVersion(response.Substring(0, response.Length - 4));
            ResponseException.Check(response);

            response = SendCommand(Cmnds.Read.FWversion);
            deviceInfo.SetFirmwareVersion(response.Substring(0, response.Length - 4));
            ResponseException.Check(response);


            return deviceInfo;
        }

        /// <summary>
        /// Sends msf.HEX one line at a time, each with its own reply and timeout, counting Progress
        /// toward ProgressMax; errors end in a message box, not an exception.
        /// </summary>
        public void UploadFirmware(MSF msf, DeviceInfo deviceInfo)
        {
            Uploading = true;
            try
            {
                Progress = 0;
                ProgressMax = msf.HEX.Count;
                foreach(var item in msf.HEX)
                {
                    // A device error code in the reply to a line stops the loop, as does a timeout
                    // or transport failure.
                    ResponseException.Check(SendHexLine(item));
                    Progress++;
                }
                MessageBox.Show("Firmware programmed successfully!", "Success", MessageBoxButton.OK,
                    MessageBoxImage.Information);

            }
            catch(ResponseException ex)
            {
                MessageBox.Show(string.Format("Respond: {0}\r\n {1}", ex.StatusCode, ex.Message), "Failed",
                        MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch(Exception ex)
            {
                MessageBox.Show("Failed to complete the operation. " + ex.Message, "Failed",
                        MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success and failure alike, so every upload ends disconnected with
                // ConnectedChanged reporting false.
                ProgressMax = double.MaxValue;
                Progress = 0;
                Uploading = false;
                Disconnect();
                OnPropertyChanged(nameof(Connected));
                ConnectedChanged?.Invoke(false);
            }
        }

        public event ConnectedChangedDelegate ConnectedChanged;

        #endregion


        #region private methods

        private void HandleFrame(CanFrame canFrame)
        {
            // Frames with any other identifier are dropped.
            if(canFrame.Identifier == 0x481)
            {
                var frame = Encoding.ASCII.GetString(canFrame.Data);
                // Once the buffer holds string-table entry 2788, the next frame replaces the
                // buffer instead of being appended.
                receiveBuffer = (receiveBuffer.Contains(Resources.StringTable.TduI3V8RP7(2788))) ? frame : receiveBuffer + frame;
            }
        }

        private string SendCommand(string command)
        {
            command += (char)13;

            // Cleared before sending, so only frames that arrive from transmission on count toward
            // the reply.
            receiveBuffer = string.Empty;
            foreach(var item in SplitIntoFrames(command))
            {
                CanFrame frame = new CanFrame(0x501, item);
                port.TransmitFrame(frame);
            }

            string result;
            // A reply containing string-table entry 2800 is not final, so the loop waits again;
            // each pass gets a fresh 10 s timer, so the total wait has no fixed limit.
            do
            {
                result = WaitForResponse();
            }
            while(result.Contains(Resources.StringTable.TduI3V8RP7(2800)));

            return result;
        }

        private string SendHexLine(string line)
        {
            line += (char)13;

            receiveBuffer = string.Empty;
            foreach(var item in SplitIntoFrames(line))
            {
                CanFrame frame = new CanFrame(0x501, item);
                // Unlike SendCommand, frames go out with the second argument false, and a single
                // reply is awaited with no retry on entry 2800.
                port.TransmitFrame(frame, false);
            }

            return WaitForResponse();
        }

        /// <summary>
        /// Busy-waits until the receive buffer holds the end marker, for up to 10 s. When the timer
        /// fires it clears Enabled, the loop ends and a TimeoutException is thrown. A new timer is
        /// made on each call and is disposed once the reply is in.
        /// </summary>
        private string WaitForResponse()
        {
            var timer = new Timer(10000);
            timer.Elapsed += OnTimeoutElapsed;
            timer.Enabled = true;

            

            // Spins without sleeping; Enabled turns false only in OnTimeoutElapsed, raised from
            // the timer's own callback.
            while(timer.Enabled)
            {
                if(receiveBuffer.Contains(Resources.StringTable.TduI3V8RP7(2808)))
                {
                    var str = receiveBuffer;
                    receiveBuffer = string.Empty;
                    timer.Dispose();
                    return str;
                }
            }
            throw new TimeoutException();
        }

        private void OnTimeoutElapsed(object sender, ElapsedEventArgs e)
        {
            (sender as Timer).Enabled = false;
        }

        /// <summary>
        /// For 20 bytes, repeat is 2 and remain 4, giving chunks of 8, 8 and 4; for 16 bytes remain
        /// is 0 and two chunks result. Text of 8 bytes or less, even empty, comes back as one
        /// array, and non-ASCII characters become '?'.
        /// </summary>
        private List<byte[]> SplitIntoFrames(string text)
        {
            var dataBytes = System.Text.Encoding.ASCII.GetBytes(text);

            if(dataBytes.Length > 8)
            {
                var lstDataBytes = new List<byte[]>();

                var repeat = dataBytes.Length / 8;
                for(var i = 0; i < repeat; i++)
                {
                    var data = new byte[8];
                    Array.Copy(dataBytes, i * 8, data, 0, 8);
                    lstDataBytes.Add(data);
                }
                var remain = dataBytes.Length - (repeat * 8);
                if(remain > 0)
                {
                    var data = new byte[remain];
                    Array.Copy(dataBytes, repeat * 8, data, 0, remain);
                    lstDataBytes.Add(data);
                }

                return lstDataBytes;
            }

            return new List<byte[]>() { dataBytes };
        }

        /// <summary>
        /// Sends one single-byte frame with identifier 0x123: 0xFE when version is 1, 0x63 for any
        /// other value. No reply is awaited and Connected is not raised.
        /// </summary>
        public void ResetToBootloader(int version)
        {
            if(port.IsConnected == false)
            {
                port.Open();
                port.Connect();
            }
            CanFrame frame;
            if(version == 1)
                frame = new CanFrame(0x123, new byte[] { 0xFE });
            else
                frame = new CanFrame(0x123, new byte[] { 0x63 });
            port.TransmitFrame(frame, false);
        }

        public void ExitBootloader()
        {
            if(port.IsConnected == false)
            {
                port.Open();
                port.Connect();
            }
            // Goes through SendCommand, so unlike the reset this waits for a reply and can throw
            // TimeoutException.
            SendCommand(Resources.StringTable.TduI3V8RP7(2816));
        }

        private void OnFrameReceived(FrameBase frame)
        {
            HandleFrame((CanFrame)frame);
        }

        private void OnReadError(InterfaceError error)
        {
            // Every other InterfaceError is ignored; the exception comes after disconnecting, so
            // Connected is already updated.
            if(error == InterfaceError.DeviceDisconnected) // device unplugged
            {
                Disconnect();
                OnPropertyChanged(nameof(Connected));
                throw new Exception("USB-CAN Kvaser USBCAN II Kvaser device is disconnected!");
            }
        }

        #endregion
    }
}

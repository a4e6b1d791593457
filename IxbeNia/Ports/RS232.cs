/*
 * Drives the same command protocol over a serial port, where WriteLine and ReadLine frame each
 * command and reply with the NewLine string set on opening. Connect, ResetToBootloader and
 * ExitBootloader each apply the same settings to a closed port before opening it: baud rate from
 * BaudRate, no parity, one stop bit, no handshake and 1100 ms timeouts. GetDeviceInfo and
 * UploadFirmware then exchange one line per request and check each reply with
 * ResponseException.Check. Port must hold a SerialPort before any of these calls.
 */
using System;
using System.IO.Ports;
using System.Windows;

namespace IxbeNia.Ports
{
    public class RS232 : ModelBase, IPort
    {
        #region Constructor

        public RS232()
        {
            progressMax = double.MaxValue;
        }

        #endregion


        #region Properties

        public object Port
        {
            get => serialPort;
            // Stores the port without configuring it or raising Connected; a value of any other
            // type throws InvalidCastException.
            set { serialPort = (SerialPort)value; }
        }
        private SerialPort serialPort;

        public string PortName => serialPort?.PortName;

        /// <summary>
        /// Written to the port only when a closed port is opened, so a change while connected has
        /// no effect until reconnecting.
        /// </summary>
        public BaudRate BaudRate
        {
            get => baudRate;
            set
            {
                baudRate = value;
                OnPropertyChanged(nameof(BaudRate));
            }
        }
        private BaudRate baudRate;

        public bool Connected => serialPort?.IsOpen ?? false;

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
            set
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

        #endregion



        #region Methods

        public void Connect()
        {
            try
            {
                if(serialPort.IsOpen == false)
                {
                    serialPort.BaudRate = (int)baudRate;
                    serialPort.Parity = Parity.None;
                    serialPort.StopBits = StopBits.One;
                    serialPort.Handshake = Handshake.None;
                    serialPort.WriteTimeout = 1100;
                    serialPort.ReadTimeout = 1100;
                    // WriteLine appends string-table entry 2808 to each command, and ReadLine
                    // returns the text before it.
                    serialPort.NewLine = Resources.StringTable.TduI3V8RP7(2808);

                    serialPort.Open();
                    OnPropertyChanged(nameof(Connected));

                    // Discarded after opening so bytes from before the connection are not read as
                    // the first reply.
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                }
            }
            catch(Exception ex)
            {
                // Failures, including an unset port, are shown rather than thrown; callers see
                // them only as Connected staying false.
                MessageBox.Show(ex.Message);
            }
        }

        ~RS232()
        {
            serialPort?.Close();
            serialPort = null;
            OnPropertyChanged(nameof(Connected));
        }

        public void Disconnect()
        {
            serialPort?.Close();
            OnPropertyChanged(nameof(Connected));
        }

        public DeviceInfo GetDeviceInfo()
        {
            try
            {
                // Clearing both buffers first keeps stale input from being read as the
                // configuration reply.
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                var deviceInfo = new DeviceInfo();

                serialPort.WriteLine(Cmnds.Read.Configuration);
                var result = serialPort.ReadLine();
                // ReadLine has already dropped the NewLine, and two more trailing characters are
                // cut, so an 8-character reply passes its first 6. The parse runs before the
                // check, and no reply within 1100 ms throws TimeoutException.
                deviceInfo.SetConfiguration(result.Substring(0, result.Length - 2));
                ResponseException.Check(result);

                serialPort.WriteLine(Cmnds.Read.SerialNumber);
                result = serialPort.ReadLine();
                deviceInfo.SerialNumber = result.Substring(0, result.Length - 2);
                ResponseException.Check(result);

                serialPort.WriteLine(Cmnds.Read.Hardware);
                result = serialPort.ReadLine();
                deviceInfo.SetHwVersion(result.Substring(0, result.Length - 2));
                ResponseException.Check(result);

                serialPort.WriteLine(Cmnds.Read.FWversion);
                result = serialPort.ReadLine();
                deviceInfo.SetFirmwareVersion(result.Substring(0, result.Length - 2));
                ResponseException.Check(result);

                return deviceInfo;
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        public void UploadFirmware(MSF msf, DeviceInfo deviceInfo)
        {
            try
            {
                Progress = 0;
                ProgressMax = msf.HEX.Count;
                Uploading = true;
                foreach(var item in msf.HEX)
                {
                    // Emptied before every line so ReadLine gets only the reply to that line.
                    serialPort.DiscardInBuffer();
                    serialPort.WriteLine(item);
                    ResponseException.Check(serialPort.ReadLine());
                    Progress++;
                }

                MessageBox.Show("Firmware programmed successfully!", "Success", MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Only on success is the port closed and ConnectedChanged raised; after an error
                // the progress is reset but the port stays open.
                ProgressMax = double.MaxValue;
                Progress = 0;
                Uploading = false;
                deviceInfo = new DeviceInfo();
                Disconnect();
                ConnectedChanged?.Invoke(false);
            }
            catch(ResponseException ex)
            {
                Uploading = false;
                ProgressMax = double.MaxValue;
                Progress = 0;
                MessageBox.Show(string.Format("Respond: {0}\r\n {1}", ex.StatusCode, ex.Message), "Failed",
                        MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch(Exception ex)
            {
                Uploading = false;
                ProgressMax = double.MaxValue;
                Progress = 0;
                MessageBox.Show("Failed to complete the operation. " + ex.Message, "Failed",
                        MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public event ConnectedChangedDelegate ConnectedChanged;
        #endregion


        /// <summary>
        /// Writes one five-byte frame with Write, so no NewLine is appended; the middle bytes
        /// depend on whether version is 1. No reply is read and Connected is not raised.
        /// </summary>
        public void ResetToBootloader(int version)
        {
            if(serialPort.IsOpen == false)
            {
                serialPort.BaudRate = (int)baudRate;
                serialPort.Parity = Parity.None;
                serialPort.StopBits = StopBits.One;
                serialPort.Handshake = Handshake.None;
                serialPort.WriteTimeout = 1100;
                serialPort.ReadTimeout = 1100;
                serialPort.NewLine = Resources.StringTable.TduI3V8RP7(2808);

                serialPort.Open();
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }
            byte[] frame;
            if(version==1)
                frame = new byte[] { 2, 0xFE, 0, 0xFE, 3 };
            else
                frame= new byte[] { 2, 1, 0x63, 100, 3 };
            serialPort.Write(frame, 0, frame.Length);
        }

        public void ExitBootloader()
        {
            if(serialPort.IsOpen == false)
            {
                serialPort.BaudRate = (int)baudRate;
                serialPort.Parity = Parity.None;
                serialPort.StopBits = StopBits.One;
                serialPort.Handshake = Handshake.None;
                serialPort.WriteTimeout = 1100;
                serialPort.ReadTimeout = 1100;
                serialPort.NewLine = Resources.StringTable.TduI3V8RP7(2808);

                serialPort.Open();
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }
            // Sends string-table entry 2816 as a line and returns without reading a reply, unlike
            // the CAN port, which waits for one.
            serialPort.WriteLine(Resources.StringTable.TduI3V8RP7(2816));
        }
    }
}

/*
 * Drives a WPF firmware-upload screen over either an RS232 or a CAN link. The user picks the link
 * type, loads firmware from an .msf or .hex file into MSF, and connects to read DeviceInfo from
 * the board. Before uploading, the variant and hardware version in the file are checked against
 * the board, and the upload then runs off the UI thread. The port, the loaded firmware and the
 * device info are shared by every command. A settings file restores the link type and baud rate at
 * construction and is written from the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TorvoTo.InterfaceDrivers.Common;
using TorvoTo.InterfaceDrivers.Kvaser;
using Microsoft.Win32;
using IxbeNia.Ports;
using IxbeNia.Properties;
using BaudRate = IxbeNia.Ports.BaudRate;

namespace IxbeNia.Models
{
    public class ViewModel : ModelBase
    {
        /// <summary>
        /// The current link, replaced whenever PortType is set; every command calls through it, so
        /// a port must be set before any command runs.
        /// </summary>
        private IPort port;

        /// <summary>
        /// Starts as an empty MSF. An .msf file replaces it, while a .hex file fills the existing
        /// object in place.
        /// </summary>
        private MSF msf;
        private DeviceInfo deviceInfo;
        /// <summary>
        /// Captured from whichever thread constructs the view model.
        /// </summary>
        private SynchronizationContext syncContext;
        /// <summary>
        /// Both checks start enabled and gate the comparisons in UploadCmd_exec.
        /// </summary>
        private bool deviceConnected, variantCheck = true, hwVersionCheck = true;
        /// <summary>
        /// Turned by getBootloaderType into 1 when true and 0 when false.
        /// </summary>
        private bool bootloaderEntryType = true;

        public bool VariantCheck
        {
            get => variantCheck;
            set { variantCheck = value; OnPropertyChanged(nameof(VariantCheck)); }
        }

        public bool HwVersionCheck
        {
            get => hwVersionCheck;
            set { hwVersionCheck = value; OnPropertyChanged(nameof(HwVersionCheck)); }
        }

        public bool BootloaderVersion
        {
            get => bootloaderEntryType;
            set { bootloaderEntryType = value; OnPropertyChanged(nameof(BootloaderVersion)); }
        }

        public IPort Port
        {
            get => port;
            // Set through the base helper that takes the field by reference, so the change is
            // raised there.
            set => OnPropertyChanged(ref port, value);
        }

        public MSF MSF
        {
            get => msf;
            set { msf = value; OnPropertyChanged(nameof(MSF)); }
        }

        public DeviceInfo DeviceInfo
        {
            get => deviceInfo;
            set { deviceInfo = value; OnPropertyChanged(nameof(DeviceInfo)); }
        }

        public bool DeviceConnected
        {
            get => deviceConnected;
            set { deviceConnected = value; OnPropertyChanged(nameof(DeviceConnected)); }
        }

        public ComPortBaud PortType
        {
            get
            {
                // Decided by the exact runtime type: only RS232 reports RS232, and any other port
                // type reports CAN.
                return port.GetType() == typeof(RS232) ? ComPortBaud.RS232 : ComPortBaud.CAN;
            }
            set
            {
                // The old port is disconnected and its event handler removed before it is replaced.
                if (port != null)
                {
                    port.Disconnect();
                    port.ConnectedChanged -= Port_ConnectedChanged;
                }
                // Cleared so the UI stops showing the old link as connected.
                DeviceConnected = false;
                switch (value)
                {
                    case ComPortBaud.RS232:
                        this.Port = new RS232();
                        break;
                    case ComPortBaud.CAN:
                        this.Port = new CAN();
                        break;
                    default:
                        this.Port = null;
                        break;
                }
            }
        }

        /// <summary>
        /// Display names come from the enum member names.
        /// </summary>
        public List<KeyValuePair<string, ComPortBaud>> Interface
        {
            get
            {
                return new List<KeyValuePair<string, ComPortBaud>>() {
                    new KeyValuePair<string, ComPortBaud>(ComPortBaud.RS232.ToString(), ComPortBaud.RS232),
                    new KeyValuePair<string, ComPortBaud>(ComPortBaud.CAN.ToString(), ComPortBaud.CAN) };
            }
        }

        /// <summary>
        /// Built anew on every read, so each binding refresh enumerates the system again. For RS232
        /// each entry carries a SerialPort at 115200 baud, for CAN a KvaserCanInterface.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, object>> Ports
        {
            get
            {
                var ports = new ObservableCollection<KeyValuePair<string, object>>();

                // Depends on the current link, so changing PortType changes what this lists on the
                // next read.
                switch (PortType)
                {
                    case ComPortBaud.RS232:
                        foreach (var com in SerialPort.GetPortNames())
                        {
                            // The SerialPort is only created here, not opened.
                            ports.Add(new KeyValuePair<string, object>(com, new System.IO.Ports.SerialPort(com, (int)BaudRate._115200)));
                        }
                        break;
                    case ComPortBaud.CAN:
                        // CAN interfaces are found through the Kvaser factory, and each entry
                        // keeps the interface object itself.
                        var factory = new KvaserInterfaceFactory();
                        foreach (IInterface canInterface in factory.GetInterfaces())
                        {
                            ports.Add(new KeyValuePair<string, object>(canInterface.Name, canInterface));
                        }
                        break;
                }

                return ports;
            }
        }

        /// <summary>
        /// Rebuilt from the BaudRate enum on each read, with no resource filter, so every member is
        /// listed.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, BaudRate>> BaudRates { get => Enum2Dictionary<BaudRate>(); }

        /// <summary>
        /// Each read returns a new RelayCommand wrapping the matching handler.
        /// </summary>
        public ICommand LoadFileCmd { get => new RelayCommand(LoadFileCmd_exec); }
        public ICommand ConnectCmd { get => new RelayCommand(ConnectCmd_exec); }
        public ICommand UploadFirmwareCmd { get => new RelayCommand(UploadCmd_exec); }
        public ICommand ResetToBootloaderCmd { get => new RelayCommand(ResetToBootloaderCmd_exec); }
        public ICommand ExitBootloaderCmd { get => new RelayCommand(ExitBootloaderCmd_exec); }

        public ViewModel()
        {
            this.msf = new MSF();
            this.variantCheck = true;
            this.bootloaderEntryType = true;

            // LoadConfig returns false only when the settings file is absent, and RS232 is the
            // default then.
            if (!LoadConfig())
                Port = new RS232();
            syncContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Runs on the finalizer thread at an unpredictable time, or not at all at process exit, so
        /// settings may not be saved. Without a Port there is no link to save.
        /// </summary>
        ~ViewModel()
        {
            if (Port == null)
                return;
            Configuration config = new Configuration();
            config.BaudRate = (int)Port.BaudRate;
            config.PortBaud = PortType;
            config.PortName = Port.PortName;

            ConfigurationManager.SaveConfig<Configuration>(config, Configuration.ConfigurationFileName);
        }

        /// <summary>
        /// Restores the link type and baud rate from the settings file. The relative file name is
        /// resolved against the current directory.
        /// </summary>
        private bool LoadConfig()
        {
            if (File.Exists(Configuration.ConfigurationFileName))
            {
                Configuration config = ConfigurationManager.LoadConfig<Configuration>(Configuration.ConfigurationFileName);

                switch (config.PortBaud)
                {
                    case ComPortBaud.RS232:
                        Port = new RS232();
                        break;
                    case ComPortBaud.CAN:
                        Port = new CAN();
                        break;
                }

                // The stored int is cast back to the enum. Because the saved value came from
                // (int)Port.BaudRate, a saved value round-trips to the same member.
                Port.BaudRate = (BaudRate)config.BaudRate;

                return true;
            }
            return false;
        }

        /// <summary>
        /// With a path, the dialog is skipped and the file is read directly; otherwise the user
        /// chooses the file. Since this is async void, every failure is caught below and shown in a
        /// message box.
        /// </summary>
        public async void Load_MSF(string path = null)
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog()
                {
                    DefaultExt = ".msf",
                    Filter = "MS-Firmware files (.msf)|*.msf|Arduino HEX files (.hex)|*.hex",
                    Multiselect = false,
                    CheckFileExists = true,
                    CheckPathExists = true,
                };
                // Set so that the reader opens the given path when the dialog is not shown.
                openFileDialog.FileName = path;

                if (path != null || openFileDialog.ShowDialog() == true)
                {
                    using (StreamReader sr = new StreamReader(openFileDialog.FileName))
                    {
                        // FilterIndex is 1 by default even when the dialog was not shown, so a
                        // path passed in is told by its extension alone.
                        if ((path == null && openFileDialog.FilterIndex == 1) || Path.GetExtension(openFileDialog.FileName) == ".msf")
                        {
                            // The whole file is parsed at once, and the result replaces MSF.
                            var text = await sr.ReadToEndAsync();
                            this.MSF = MSF.Parse(text);
                        }
                        else if (openFileDialog.FilterIndex == 2 || Path.GetExtension(openFileDialog.FileName) == ".hex")
                        {
                            var hex = new List<string>();
                            string s;
                            // Lines are kept in file order, one string per line.
                            while ((s = await sr.ReadLineAsync()) != null)
                            {
                                hex.Add(s);
                            }

                            // Product, hardware version and variant ids come from this dialog. If
                            // it is cancelled, the lines read are dropped and MSF keeps its
                            // previous contents.
                            ParametersWindow paramWindow = new ParametersWindow();
                            if (paramWindow.ShowDialog() == true)
                            {
                                // Each entered value serves as both the Id and the Name.
                                this.MSF.Product.Id = this.MSF.Product.Name = paramWindow.ProductID;
                                this.MSF.HwVersion.Id = this.MSF.HwVersion.Name = paramWindow.HwVersionID;
                                this.MSF.Variant.Id = this.MSF.Variant.Name = paramWindow.VariantID;
                                this.MSF.FWV1 = this.MSF.FWV2 = "0.0.0";
                                // The MSF object is filled in place rather than replaced, so the
                                // MSF setter and its change notification are not used for hex
                                // input.
                                this.MSF.HEX = hex;
                            }
                        }
                    }
                }

                if (Port.Connected && variantCheck)
                    _ = DeviceInfo.VariantID == Convert.ToUInt16(MSF.Variant.Id);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Toggles the link. Connecting opens the port, reads DeviceInfo and subscribes to link
        /// changes; disconnecting unsubscribes and resets DeviceInfo to an empty one.
        /// </summary>
        private void ConnectCmd_exec()
        {
            try
            {
                if (!DeviceConnected)
                {
                    Port.Connect();
                    this.DeviceInfo = Port.GetDeviceInfo();
                    if (variantCheck && MSF.Loaded)
                    {
                        _ = DeviceInfo.VariantID == Convert.ToUInt16(MSF.Variant.Id);
                    }
                    DeviceConnected = true;
                    // Removing before adding keeps the handler attached once, even after repeated
                    // connects.
                    Port.ConnectedChanged -= Port_ConnectedChanged;
                    Port.ConnectedChanged += Port_ConnectedChanged;
                }
                else
                {
                    Port.Disconnect();
                    Port.ConnectedChanged -= Port_ConnectedChanged;

                    DeviceConnected = false;
                    this.DeviceInfo = new DeviceInfo();
                }
            }
            catch (Exception e)
            {
                // Any failure, including one in GetDeviceInfo, leaves the port disconnected and
                // the device info empty.
                Port.Disconnect();

                this.DeviceInfo = new DeviceInfo();

                // The default answer is No. Only Yes tries to open the link, reset the device into
                // its bootloader with the selected entry type, and disconnect again.
                if (MessageBox.Show("Connection failed:\r\n" + e.Message + Environment.NewLine + "Do you want to scan for bootloaders?", "Error",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Hand, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    try
                    {
                        Port.Connect();
                        Port.ResetToBootloader(getBootloaderType());
                        Port.Disconnect();
                    }
                    catch
                    {
                        Port.Disconnect();
                        MessageBox.Show("No bootloaders found", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
        }

        /// <summary>
        /// The reported value is ignored, so any link change marks the device as disconnected.
        /// </summary>
        private void Port_ConnectedChanged(bool value)
        {
            DeviceConnected = false;
        }

        /// <summary>
        /// The guards run in order: connection, then loaded file, then variant, then hardware
        /// version. The first failing guard shows its message and stops before any data is sent.
        /// </summary>
        private async void UploadCmd_exec()
        {
            try
            {
                if (!Port.Connected)
                {
                    MessageBox.Show("Device not connected", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                if (!MSF.Loaded)
                {
                    MessageBox.Show("No file loaded", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // Variant ids are compared as unsigned 16-bit values; an id that is not numeric
                // throws here and is shown as an error.
                if (variantCheck && Convert.ToUInt16(MSF.Variant.Id) != DeviceInfo.VariantID)
                {
                    MessageBox.Show("UPLOAD ERROR\r\nThe VariantID for the loaded MSF file differs from the board", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // When both sides support the new format, only the major numbers are compared.
                // Otherwise the text before the first dot is compared, so "3.1" and "3.4" pass
                // while "2.0" and "3.0" are refused.
                if (HwVersionCheck)
                {
                    if (DeviceInfo.SupportsNewHwVersionFormat && MSF.SupportsNewHwVersionFormat)
                    {
                        if (MSF.HwVersionMajor != DeviceInfo.HwVersionMajor)
                        {
                            MessageBox.Show("UPLOAD ERROR\r\nThe HwVersion for the loaded MSF file differs from the board");
                            return;
                        }
                    }
                    else if (MSF.HwVersionString.Split('.')[0] != DeviceInfo.HwVersionString.Split('.')[0])
                    {
                        MessageBox.Show("UPLOAD ERROR\r\nThe HwVersion for the loaded MSF file differs from the board");
                        return;
                    }
                }

                // The upload runs off the UI thread; an exception inside it is shown as an error.
                await Task.Run(UploadFirmware);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Maps the entry-type flag to the number passed to ResetToBootloader.
        /// </summary>
        private int getBootloaderType()
        {
            if (bootloaderEntryType)
                return 1;

            return 0;
        }

        /// <summary>
        /// Lists the constants of enum T, each paired with its DisplayAttribute name or, without
        /// one, its member name. A member named _115200 with no attribute is shown as "_115200".
        /// When t is given, only members whose attribute's ResourceType equals t are kept.
        /// </summary>
        private ObservableCollection<KeyValuePair<string, T>> Enum2Dictionary<T>(Type t = null)
        {
            var enumType = typeof(T);
            if (!enumType.IsEnum)
                throw new InvalidOperationException();

            var dict = new ObservableCollection<KeyValuePair<string, T>>();
            foreach (var fi in enumType.GetFields())
            {
                var dp = Attribute.GetCustomAttribute(fi, typeof(DisplayAttribute)) as DisplayAttribute;

                // GetFields on an enum also returns the value__ instance field, which this test
                // skips.
                if (fi.IsLiteral)
                {
                    if (t == null || dp.ResourceType == t)
                    {
                        var v = fi.GetValue(null);
                        // Name is read as written; it is not resolved through the resource type.
                        var s = dp != null ? dp.Name : v.ToString();
                        dict.Add(new KeyValuePair<string, T>(s, (T)v));
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// The command parameter is ignored by each of these adapters.
        /// </summary>
        private void LoadFileCmd_exec(object o)
        {
            Load_MSF();
        }

        private void ConnectCmd_exec(object o)
        {
            ConnectCmd_exec();
        }

        private void UploadCmd_exec(object o)
        {
            UploadCmd_exec();
        }

        /// <summary>
        /// Sends the reset on the current port as it is, without connecting first. Any exception is
        /// reported with the same fixed message.
        /// </summary>
        private void ResetToBootloaderCmd_exec(object o)
        {
            try
            {
                Port.ResetToBootloader(getBootloaderType());
            }
            catch
            {
                MessageBox.Show("Reset failed", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void ExitBootloaderCmd_exec(object o)
        {
            try
            {
                // Any exception is reported with the same fixed message.
                Port.ExitBootloader();
            }
            catch
            {
                MessageBox.Show("Exit failed", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread via Task.Run, so the DeviceInfo setter and its change
        /// notification also run there.
        /// </summary>
        private void UploadFirmware()
        {
            Port.UploadFirmware(this.MSF, this.DeviceInfo);
            this.DeviceInfo = new DeviceInfo();
        }
    }
}

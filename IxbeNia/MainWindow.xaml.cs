/*
 * Code-behind for the main window, driving a cascade of three combo boxes into the ViewModel set
 * as DataContext. Picking an interface type lists either serial port names or Kvaser CAN
 * interfaces. Selecting a port stores the port object in ViewModel.Port.Port and fills the baud
 * list with the BaudRate values whose Display attribute belongs to that interface type. The upload
 * button runs the ViewModel's upload command, and dropping files on the window loads the first one
 * as an MSF.
 */
using TorvoTo.InterfaceDrivers.Common;
using TorvoTo.InterfaceDrivers.Kvaser;
using IxbeNia.Ports;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.IO.Ports;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using BaudRate = IxbeNia.Ports.BaudRate;

namespace IxbeNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills the interface-type list from the ComPortBaud enum; selecting the ViewModel's link
        /// type raises SelectionChanged, which fills the port and baud lists in turn.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new Models.ViewModel();
            portBaud_ComboBox.ItemsSource = GetValues<ComPortBaud>();
            portBaud_ComboBox.SelectedValue = ((Models.ViewModel)DataContext).PortType;
        }

        private void portBaud_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComPortBaud portType = (ComPortBaud)(sender as ComboBox).SelectedValue;
            // Writes back only on a real change, so the constructor's initial selection does not
            // set the same type again.
            if (((Models.ViewModel)DataContext).PortType != portType)
            {
                ((Models.ViewModel)DataContext).PortType = portType;
            }
            switch (portType)
            {
                case ComPortBaud.RS232:
                    // Cleared first so that a type with no ports shows an empty, disabled list
                    // instead of the previous type's ports.
                    port_ComboBox.ItemsSource = null;
                    if (SerialPort.GetPortNames().Length > 0)
                    {
                        port_ComboBox.IsEnabled = true;
                        List<KeyValuePair<string, SerialPort>> serialPorts = new List<KeyValuePair<string, SerialPort>>();
                        foreach (string s in SerialPort.GetPortNames())
                        {
                            // One SerialPort object is built per name for the list; constructing
                            // it does not open the port.
                            serialPorts.Add(new KeyValuePair<string,SerialPort>(s, new SerialPort(s)));
                        }
                        port_ComboBox.ItemsSource = serialPorts;
                        // Selecting index 0 raises port_ComboBox_SelectionChanged, which fills the
                        // baud list for this port.
                        port_ComboBox.SelectedIndex = 0;
                    }
                    else
                    {
                        port_ComboBox.IsEnabled = false;
                    }
                    break;
                case ComPortBaud.CAN:
                    port_ComboBox.ItemsSource = null;
                    List<KeyValuePair<string, KvaserCanInterface>> canInterfaces = new List<KeyValuePair<string, KvaserCanInterface>>();
                    foreach(IInterface canInterface in KvaserCanInterface.Factory.GetInterfaces())
                    {
                        // Interfaces that are not KvaserCanInterface are still listed, but with a
                        // null value.
                        canInterfaces.Add(new KeyValuePair<string, KvaserCanInterface>(canInterface.Name, canInterface as KvaserCanInterface));
                    }
                    if (canInterfaces.Count > 0)
                    {
                        port_ComboBox.IsEnabled = true;
                        port_ComboBox.ItemsSource = canInterfaces;
                        port_ComboBox.SelectedIndex = 0;
                    }
                    else
                    {
                        port_ComboBox.IsEnabled = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Lists a enum's literal fields as display-name/value pairs. When resourceType is given,
        /// only fields whose Display attribute has that ResourceType are kept, which splits one
        /// BaudRate enum into RS232 and CAN sets.
        /// </summary>
        private ObservableCollection<KeyValuePair<string, T>> GetValues<T>(Type resourceType = null)
        {
            Type t = typeof(T);
            // Only enums are accepted; any other T throws before reflection runs.
            if(!t.IsEnum)
            {
                throw new InvalidOperationException();
            }
            ObservableCollection<KeyValuePair<string, T>> col = new ObservableCollection<KeyValuePair<string, T>>();
            // For an enum, GetFields also returns the instance field value__, which the IsLiteral
            // check below filters out.
            foreach (FieldInfo fi in t.GetFields())
            {
                DisplayAttribute da = Attribute.GetCustomAttribute(fi, typeof(DisplayAttribute)) as DisplayAttribute;
                if (fi.IsLiteral == true)
                {
                    // With no resourceType every constant is listed; otherwise the constant's
                    // Display ResourceType must equal it exactly.
                    if (resourceType == null || da.ResourceType == resourceType)
                    {
                        var value = fi.GetValue(null);
                        // Shows the Display name when present, otherwise the constant's ToString
                        // name.
                        var name = da != null ? da.Name : value.ToString();
                        col.Add(new KeyValuePair<string, T>(name, (T)value));
                    }
                }
            }
            return col;
        }

        private void port_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox port = sender as ComboBox;
            // Clearing ItemsSource in the type handler can fire this with no selection; the baud
            // list is then emptied and disabled.
            if(port.SelectedValue == null)
            {
                baudRate_ComboBox.IsEnabled = false;
                baudRate_ComboBox.ItemsSource = null;
                return;
            }
            // The item type tells serial from CAN, because both lists hold KeyValuePair items with
            // different value types.
            Type t = port.SelectedValue.GetType();
            if (t == typeof(KeyValuePair<string, SerialPort>))
            {
                ((Models.ViewModel)DataContext).Port.Port = ((KeyValuePair<string, SerialPort>)port.SelectedValue).Value;
                baudRate_ComboBox.ItemsSource = GetValues<BaudRate>(typeof(Resources.RS232));
            }
            else if(t == typeof(KeyValuePair<string, KvaserCanInterface>))
            {
                ((Models.ViewModel)DataContext).Port.Port = ((KeyValuePair<string, KvaserCanInterface>)port.SelectedValue).Value;
                baudRate_ComboBox.ItemsSource = GetValues<BaudRate>(typeof(Resources.CAN));
            }
            else
            {
                baudRate_ComboBox.ItemsSource = null;
                baudRate_ComboBox.IsEnabled = false;
                MessageBox.Show("The provided port should be RS232 or CAN.");
            }
            // Items reflects the new ItemsSource, so the list is enabled only when the filter
            // matched at least one rate.
            if (baudRate_ComboBox.Items.Count > 0)
            {
                baudRate_ComboBox.IsEnabled = true;
                // An existing selection is kept; otherwise the first rate is chosen.
                if (baudRate_ComboBox.SelectedItem == null)
                {
                    baudRate_ComboBox.SelectedIndex = 0;
                }
            }
            else
            {
                baudRate_ComboBox.IsEnabled = false;
            }
        }

        private void UploadFirmware_Button_Click(object sender, RoutedEventArgs e)
        {
            // Dispatches on the button's caption, so only a button showing exactly "Upload
            // Firmware" runs the command and any other caption does nothing.
            switch ((string)(sender as Button).Content)
            {
                case "Upload Firmware":
                    ((Models.ViewModel)DataContext).UploadFirmwareCmd.Execute(null);
                    break;
                default:

                    break;
            }

        }

        private void left_Loaded(object sender, RoutedEventArgs e)
        {
            // Re-runs the type handler with the combo as sender to fill the port list once loaded;
            // the handler ignores its event args, so null is passed.
            portBaud_ComboBox_SelectionChanged(portBaud_ComboBox, null);
        }

        private void MainWindow_Drop(object sender, DragEventArgs e)
        {
            IxbeNia.Models.ViewModel vm = (DataContext as Models.ViewModel);
            // Only the first dropped path is loaded; a drop without file data returns early.
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (vm == null || files == null || files.Length == 0)
            {
                return;
            }
            vm.Load_MSF(files[0]);
        }
    }
}

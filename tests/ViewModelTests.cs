/*
 * Tests the ViewModel's link handling: loading the saved configuration, disconnecting the old port
 * when PortType changes, and listing CAN interfaces. The CAN tests use real Kvaser interfaces.
 */
using System;
using System.IO;
using System.Linq;
using IxbeNia.Models;
using IxbeNia.Ports;
using IxbeNia.Properties;
using TorvoTo.InterfaceDrivers.Kvaser;
using Xunit;

namespace IxbeNia.Tests
{
    public class ViewModelTests
    {
        [Fact]
        public void TheViewModelReadsTheSavedLink()
        {
            // Writes the configuration file that a new ViewModel reads when it is constructed.
            ConfigurationManager.SaveConfig(new Configuration() { PortBaud = ComPortBaud.CAN, BaudRate = 250000 }, Configuration.ConfigurationFileName);
            try
            {
                ViewModel viewModel = new ViewModel();
                // Stops the garbage collector from running the view model's finalizer for this
                // instance.
                GC.SuppressFinalize(viewModel);

                Assert.Equal(ComPortBaud.CAN, viewModel.PortType);
                // The saved baud rate of 250000 must map to the _250K setting.
                Assert.Equal(BaudRate._250K, viewModel.Port.BaudRate);
            }
            finally
            {
                // Deleting the file in finally means other tests never start from this saved link.
                File.Delete(Configuration.ConfigurationFileName);
            }
        }

        [Fact]
        public void SwitchingTheLinkTypeDisconnectsTheOldPort()
        {
            ViewModel viewModel = new ViewModel() { PortType = ComPortBaud.CAN };
            GC.SuppressFinalize(viewModel);
            IPort can = viewModel.Port;
            // Takes the first listed Kvaser interface, so at least one must be present.
            can.Port = KvaserCanInterface.Factory.GetInterfaces().First();
            can.Connect();
            viewModel.DeviceConnected = true;

            viewModel.PortType = ComPortBaud.RS232;

            Assert.False(can.Connected);
            Assert.False(viewModel.DeviceConnected);
        }

        [Fact]
        public void PortsListsTheCanInterfaces()
        {
            ViewModel viewModel = new ViewModel() { PortType = ComPortBaud.CAN };
            GC.SuppressFinalize(viewModel);

            // Expects exactly two CAN channels, with IDs 0 and 1, in that order.
            Assert.Equal(new[] { 0, 1 }, viewModel.Ports.Select(p => ((KvaserCanInterface)p.Value).ChannelID));
        }
    }
}

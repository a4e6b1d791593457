using System;
using System.IO;
using IxbeNia.Models;
using IxbeNia.Ports;
using IxbeNia.Properties;
using Xunit;

namespace IxbeNia.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void TheViewModelReadsTheSavedLink()
        {
            ConfigurationManager.SaveConfig(new Configuration() { PortBaud = ComPortBaud.CAN, BaudRate = 250000 }, Configuration.ConfigurationFileName);
            try
            {
                ViewModel viewModel = new ViewModel();
                GC.SuppressFinalize(viewModel);

                Assert.Equal(ComPortBaud.CAN, viewModel.PortType);
                Assert.Equal(BaudRate._250K, viewModel.Port.BaudRate);
            }
            finally
            {
                File.Delete(Configuration.ConfigurationFileName);
            }
        }
    }
}

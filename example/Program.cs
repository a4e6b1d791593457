/*
 * Runs a small demonstration against Kvaser channels. It needs at least two channels, because
 * interfaces[1] throws ArgumentOutOfRangeException otherwise. Both ends get the same FD
 * configuration before Open. The receiver's handler is attached before Connect, so it is in place
 * when frames start arriving. A CountdownEvent of two lets Main wait for both frames, and then the
 * channels are taken down in the reverse order of setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorvoTo.InterfaceDrivers.Common;
using TorvoTo.InterfaceDrivers.Kvaser;

namespace KvaserExample
{
    /// <summary>
    /// Lists the Kvaser interfaces, sends a classic and a CAN FD frame from the first and prints
    /// what the second receives.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            List<IInterface> interfaces = KvaserCanInterface.Factory.GetInterfaces().ToList();
            foreach (IInterface canInterface in interfaces)
            {
                Console.WriteLine("Found: " + canInterface);
            }

            IInterface sender = interfaces[0];
            IInterface receiver = interfaces[1];
            // The configuration must be set before Open and Connect; the tests show that the
            // setter throws once the channel is connected.
            sender.Configuration = new CanFDInterfaceConfig { DataPhaseBaudRate = 2000000 };
            receiver.Configuration = new CanFDInterfaceConfig { DataPhaseBaudRate = 2000000 };

            // The count of two matches the two frames sent below, and each frame received calls
            // Signal once.
            CountdownEvent received = new CountdownEvent(2);
            receiver.FrameReceived += frame =>
            {
                Console.WriteLine("Received " + frame.GetType().Name + ": " + frame);
                received.Signal();
            };

            sender.Open();
            sender.Connect();
            receiver.Open();
            receiver.Connect();

            sender.TransmitFrame(new CanFrame(0x123, new byte[] { 1, 2, 3 }));
            // Twelve data bytes exceed the eight of a classic frame, so this must be a CanFDFrame.
            // Id 0x1ABCDEF does not fit in 11 bits, so IsExtended is set.
            sender.TransmitFrame(new CanFDFrame(0x1ABCDEF, Enumerable.Range(0, 12).Select(i => (byte)i).ToArray(), 0, 0) { IsExtended = true, BitRateSwitch = true });
            // Wait returns false after five seconds without both frames; the result is ignored, so
            // shutdown runs either way.
            received.Wait(TimeSpan.FromSeconds(5));

            receiver.Disconnect();
            receiver.Close();
            sender.Disconnect();
            sender.Close();
        }
    }
}

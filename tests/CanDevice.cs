/*
 * Emulates a device on the shared virtual bus for CanPortTests. The constructor subscribes, opens
 * and connects a channel. The frame handler collects command text and sends the reply it holds,
 * and Dispose disconnects and closes the channel. Commands and Resets are thread-safe queues that
 * the tests read with timeouts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using TorvoTo.InterfaceDrivers.Common;
using TorvoTo.InterfaceDrivers.Kvaser;

namespace IxbeNia.Tests
{
    /// <summary>
    /// A bootloader on the second virtual channel: it reads commands on 0x501 up to CR and answers
    /// on 0x481 with the reply it holds for the command and the end marker, after a device's delay.
    /// </summary>
    public sealed class CanDevice : IDisposable
    {
        private readonly IInterface canInterface = KvaserCanInterface.Factory.GetInterfaces().ElementAt(1);
        private readonly Dictionary<string, string> replies;
        /// <summary>
        /// Builds up command text across frames. It is reset to empty only after a CR ends the
        /// command, so a partial command carries over into the next frames.
        /// </summary>
        private string command = string.Empty;

        /// <summary>
        /// Each received command is added here without its trailing CR, in the order it arrived.
        /// </summary>
        public readonly BlockingCollection<string> Commands = new BlockingCollection<string>();
        public readonly BlockingCollection<byte[]> Resets = new BlockingCollection<byte[]>();

        public CanDevice(Dictionary<string, string> replies)
        {
            this.replies = replies;
            canInterface.FrameReceived += OnFrameReceived;
            canInterface.Open();
            canInterface.Connect();
        }

        private void OnFrameReceived(FrameBase frame)
        {
            // Frames with id 0x123 carry reset trigger bytes, not command text. They are queued
            // for the test and never answered.
            if (frame.Identifier == 0x123)
            {
                Resets.Add(frame.Data);
                return;
            }
            // Decodes each frame's bytes as ASCII and appends them. A command may span several
            // frames and is complete only once the text ends with CR.
            command += Encoding.ASCII.GetString(frame.Data);
            if (!command.EndsWith("\r"))
            {
                return;
            }
            string received = command.TrimEnd('\r');
            command = string.Empty;
            Commands.Add(received);

            Thread.Sleep(20);
            // A command missing from replies throws KeyNotFoundException inside the receive
            // handler, and no reply is sent.
            byte[] reply = Encoding.ASCII.GetBytes(replies[received] + Resources.StringTable.TduI3V8RP7(2808));
            // Splits the reply into frames of at most eight bytes. For example, a 12-byte reply
            // goes out as bytes 0 to 7, then bytes 8 to 11.
            for (int i = 0; i < reply.Length; i += 8)
            {
                canInterface.TransmitFrame(new CanFrame(0x481, reply.Skip(i).Take(8).ToArray()));
            }
        }

        public void Dispose()
        {
            canInterface.Disconnect();
            canInterface.Close();
        }
    }
}

/*
 * Converts frame attributes to and from the integer flag word CANlib uses: ResolveKvaserFlags sets
 * a frame's booleans from flags read off the bus, and GetKvaserFlags builds the word to send from
 * a frame's booleans. Classic and FD frames have separate overloads that test different sets of
 * bits.
 */
using TorvoTo.InterfaceDrivers.Common;
using System;

namespace TorvoTo.InterfaceDrivers.Kvaser
{
    public static class Helper
    {
        //
        // Summary:
        //     Frame flags (used e.g. in canBusStatistics, canRead etc)
        [Flags]
        public enum Flags
        {
            /// <summary>
            /// Each value is a single bit so they combine with OR; the FD bits sit above the low 16
            /// bits, away from the classic ones.
            /// </summary>
            RTR = 0x1,
            STD = 0x2,
            EXT = 0x4,
            WAKEUP = 0x8,
            ERROR_FRAME = 0x20,
            FDF = 0x10000,
            BRS = 0x20000,
            ESI = 0x40000
        }

        public static void ResolveKvaserFlags(this CanFrame frame, int flags)
        {
            // Each flag is tested on its own; for example flags 0x5 give IsExtended and IsRemote
            // true and IsErrorFrame false.
            frame.IsErrorFrame = ((Flags)flags).HasFlag(Flags.ERROR_FRAME);
            frame.IsExtended = ((Flags)flags).HasFlag(Flags.EXT);
            frame.IsRemote = ((Flags)flags).HasFlag(Flags.RTR);
        }

        public static void ResolveKvaserFlags(this CanFDFrame frame, int flags)
        {
            frame.IsErrorFrame = ((Flags)flags).HasFlag(Flags.ERROR_FRAME);
            frame.IsExtended = ((Flags)flags).HasFlag(Flags.EXT);
            frame.IsErrorPassive = ((Flags)flags).HasFlag(Flags.ESI);
            frame.BitRateSwitch = ((Flags)flags).HasFlag(Flags.BRS);
        }

        public static int GetKvaserFlags(this CanFrame frame)
        {
            return (frame.IsErrorFrame ? (int)Flags.ERROR_FRAME : 0x00)
                 | (frame.IsExtended ? (int)Flags.EXT : 0x00)
                 | (frame.IsRemote ? (int)Flags.RTR : 0x00);
        }

        public static int GetKvaserFlags(this CanFDFrame frame)
        {
            // FDF is always set so CANlib handles the message as FD; BRS, ERROR_FRAME and EXT are
            // added per property.
            return (int)Flags.FDF
                 | (frame.BitRateSwitch ? (int)Flags.BRS : 0x00)
                 | (frame.IsErrorFrame ? (int)Flags.ERROR_FRAME : 0x00)
                 | (frame.IsExtended ? (int)Flags.EXT : 0x00);
        }
    }
}

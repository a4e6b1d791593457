// Stand-in for the original build's hidden string table. The real strings are not part of this
// source: each id the program asks for gets its own one-character ASCII control placeholder (never
// CR, which the ports use themselves), so a device that uses the same placeholders can talk to it.
using System;

namespace IxbeNia.Resources
{
    public static class StringTable
    {
        public static string TduI3V8RP7(int id)
        {
            switch (id)
            {
                case 2788:
                    return "\x1C";
                case 2800:
                    return "\x1D";
                case 2808:
                    return "\x1E";
                case 2816:
                    return "\x1F";
                default:
                    throw new ArgumentOutOfRangeException(nameof(id));
            }
        }
    }
}

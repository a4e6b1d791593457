/*
 * Holds the ASCII command strings sent to the device, grouped into reads and writes, each
 * beginning with a colon; the CAN and RS232 ports add their own line ending.
 */
namespace IxbeNia.Ports
{
    public static class Cmnds
    {
        public static class Read
        {
            public const string BootloaderVersion = ":RV";
            public const string SerialNumber = ":RS";
            public const string Configuration = ":RC";
            public const string Hardware = ":RH";
            public const string FWversion = ":RA";
        }

        public static class Write
        {
            public const string SerialNumber = ":WS";
            public const string Configuration = ":WC";
            public const string Hardware = ":WH";
        }
    }
}

/*
 * Checks how DeviceInfo turns the device's hex reply strings into ids and version text. It also
 * checks how CheckFwVersion decides whether an MSF package fits a device. The Package helper
 * builds the packages used for those checks.
 */
using Xunit;

namespace IxbeNia.Tests
{
    public class DeviceInfoTests
    {
        /// <summary>
        /// Fills the package's product, hardware version and variant ids as decimal strings. fw2
        /// defaults to "0" and can be passed as null.
        /// </summary>
        private static MSF Package(string product, string hwVersion, string variant, string fw1 = "1", string fw2 = "0")
        {
            MSF msf = new MSF() { FWV1 = fw1, FWV2 = fw2 };
            msf.Product.Id = product;
            msf.HwVersion.Id = hwVersion;
            msf.Variant.Id = variant;
            return msf;
        }

        [Fact]
        public void SetConfigurationReadsVariantThenProduct()
        {
            DeviceInfo info = new DeviceInfo();

            // The first four hex digits are read as the variant and the last four as the product:
            // 0x0012 and 0x0034.
            info.SetConfiguration("00120034");

            Assert.Equal((ushort)0x12, info.VariantID);
            Assert.Equal((ushort)0x34, info.ProductID);
        }

        [Fact]
        public void HwVersionStringUsesTheNewFormatOrTheRecords()
        {
            DeviceInfo info = new DeviceInfo();

            // "00020003" packs major 2 and minor 3 into 0x0203, which is shown as "Rev 2.3".
            info.SetHwVersion("00020003");
            Assert.Equal((ushort)0x0203, info.HwVersionID);
            Assert.Equal("Rev 2.3", info.HwVersionString);

            // "00000002" is not treated as the new format, and the test expects the old-format
            // name "1.1" instead.
            info.SetHwVersion("00000002");
            Assert.False(info.SupportsNewHwVersionFormat);
            Assert.Equal("1.1", info.HwVersionString);
        }

        [Fact]
        public void SetFirmwareVersionTakesOnlyFourDigits()
        {
            DeviceInfo info = new DeviceInfo();

            // Each pair of hex digits is one decimal part: 0A gives 10 and 0B gives 11.
            info.SetFirmwareVersion("0A0B");
            Assert.Equal("10.11", info.FirmwareVersion);

            // Digits after the first four are dropped, so "0A0B0C" still gives "10.11".
            info.SetFirmwareVersion("0A0B0C");
            Assert.Equal("10.11", info.FirmwareVersion);
        }

        [Fact]
        public void CheckFwVersionComparesTheIdsOfAProgrammedDevice()
        {
            DeviceInfo info = new DeviceInfo() { SerialNumber = "SN: 1", VariantID = 18, HwVersionID = 515, ProductID = 52 };

            // With the device fully identified, matching ids pass and a variant of 19 against the
            // device's 18 fails.
            Assert.True(info.CheckFwVersion(Package("52", "515", "18")));
            Assert.False(info.CheckFwVersion(Package("52", "515", "19")));
            // The same variant mismatch passes when the package's FWV2 is null.
            Assert.True(info.CheckFwVersion(Package("52", "515", "19", fw2: null)));

            // A variant of 0xFFFF on the device lets the variant mismatch pass.
            info.VariantID = 0xFFFF;
            Assert.True(info.CheckFwVersion(Package("52", "515", "19")));

            info.VariantID = 18;
            // A serial of "SN: 65535" lets the same mismatch pass, even with the variant back at
            // 18.
            info.SerialNumber = "SN: 65535";
            Assert.True(info.CheckFwVersion(Package("52", "515", "19")));
        }
    }
}

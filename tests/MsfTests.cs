/*
 * Tests that MSF.Parse turns Base64 text of a Rijndael-encrypted JSON document into a loaded
 * package, and that it rejects bad input. Package builds that input from a JSON template. It uses
 * the same key and IV that RijndaelHelper holds, so what Parse reads matches what a real package
 * file would hold.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace IxbeNia.Tests
{
    public class MsfTests
    {
        /// <summary>
        /// The "[HEX]" placeholder is filled by each test: replacing "HEX]" with quoted records
        /// gives a two-element array, while removing "HEX" leaves "[]", an empty array.
        /// </summary>
        private const string Json = "{\"Product\":{\"Id\":\"52\",\"Name\":\"Board\"},\"HwVersion\":{\"Id\":\"515\",\"Name\":\"Rev 2.3\"},\"Variant\":{\"Id\":\"18\",\"Name\":\"Standard\"},\"FWV1\":\"1\",\"FWV2\":\"7\",\"HEX\":[HEX]}";

        /// <summary>
        /// Makes an .msf package as the README describes it.
        /// </summary>
        private static string Package(string json)
        {
            // RijndaelManaged defaults to CBC mode with PKCS7 padding, so decryption needs the
            // same key and IV and a correctly padded final block.
            using (RijndaelManaged rijndael = new RijndaelManaged { Key = Convert.FromBase64String(RijndaelHelper.Key), IV = Convert.FromBase64String(RijndaelHelper.IV) })
            using (ICryptoTransform encryptor = rijndael.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(json);
                // The ciphertext is Base64-encoded, so Parse receives text rather than raw bytes.
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        [Fact]
        public void ParseReadsAPackage()
        {
            MSF msf = MSF.Parse(Package(Json.Replace("HEX]", "\":100000000C9434000C943E000C943E000C943E0082\",\":00000001FF\"]")));

            Assert.True(msf.Loaded);
            Assert.Equal("52", msf.Product.Id);
            Assert.Equal("Board", msf.Product.Name);
            Assert.Equal("515", msf.HwVersion.Id);
            Assert.Equal("Rev 2.3", msf.HwVersionString);
            Assert.Equal("18", msf.Variant.Id);
            Assert.Equal("Standard", msf.Variant.Name);
            // The version is built from FWV1 "1" and FWV2 "7" joined by a dot, giving "1.7".
            Assert.Equal("1.7", msf.FirmwareVersion);
            Assert.Equal(new[] { ":100000000C9434000C943E000C943E000C943E0082", ":00000001FF" }, msf.HEX);
        }

        [Fact]
        public void APackageWithoutHexRecordsIsNotLoaded()
        {
            // An empty HEX array still parses, but the package must then report Loaded as false.
            Assert.False(MSF.Parse(Package(Json.Replace("HEX", ""))).Loaded);
        }

        [Fact]
        public void ParseRefusesTextThatIsNoPackage()
        {
            // Text that is not valid Base64 is expected to fail with FormatException.
            Assert.Throws<FormatException>(() => MSF.Parse("this is no package"));
            // Thirty-two zero bytes are valid Base64, but they do not decrypt to correctly padded
            // data; ThrowsAny also accepts subclasses of CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => MSF.Parse(Convert.ToBase64String(new byte[32])));
        }
    }
}

using System;
using System.Security.Cryptography;
using System.Text;

namespace IxbeNia
{
    /// <summary>
    /// An .msf package is base64 text of the UTF-8 JSON package, encrypted with Rijndael (AES) in
    /// CBC mode with PKCS7 padding under the key and IV below.
    /// </summary>
    public static class RijndaelHelper
    {
        public const string Key = "5sp+RTmjf/Zqukx4k9vJeY/xPmtuNftNa9n9BdpGEbQ=";
        public const string IV = "hL+r8+wIKdLLy8QBl0MP8A==";

        public static string Decrypt(string text)
        {
            byte[] data = Convert.FromBase64String(text);
            using (RijndaelManaged rijndael = new RijndaelManaged { Key = Convert.FromBase64String(Key), IV = Convert.FromBase64String(IV), Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            using (ICryptoTransform decryptor = rijndael.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}

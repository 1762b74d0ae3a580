using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Kiwi.Client.Common.Utils
{
    /// <summary>
    /// Encrypted files are AES-256 in CBC mode with PKCS7 padding: the first 16 bytes of the file
    /// are the IV, the rest the cipher text; the AES key is the SHA-256 of the key's UTF-8 bytes.
    /// </summary>
    public static class Crypto
    {
        public static void DecryptFile(string sourcePath, string destinationPath, string key)
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            using (var input = File.OpenRead(sourcePath))
            {
                var iv = new byte[aes.BlockSize / 8];
                if (input.Read(iv, 0, iv.Length) != iv.Length)
                    throw new CryptographicException("Soubor je kratsi nez IV: " + sourcePath);

                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.IV = iv;

                using (var decryptor = aes.CreateDecryptor())
                using (var crypto = new CryptoStream(input, decryptor, CryptoStreamMode.Read))
                using (var output = File.Create(destinationPath))
                    crypto.CopyTo(output);
            }
        }
    }
}

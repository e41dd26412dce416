/*
 * Encrypts a string with AES under a built-in key and returns lowercase hex, and reverses that.
 * Encrypt puts a fresh random IV in front of the ciphertext before hex encoding. Decrypt splits
 * the first 16 bytes back off as the IV, so both methods rely on that layout and on the two
 * private hex helpers.
 */
using System.Security.Cryptography;
using System.Text;

namespace TraceTrainerNet8.Commons
{
    public class AESHexUtil
    {
        private static string ByteArrayToHexString(byte[] byteArray)
        {
            // Each byte becomes two lowercase hex digits, so 10 becomes "0a" and the builder is
            // sized at twice the byte count.
            var hex = new StringBuilder(byteArray.Length * 2);

            foreach (byte b in byteArray)
            {
                hex.AppendFormat("{0:x2}", b);
            }

            return hex.ToString();
        }

        private static byte[] HexStringToByteArray(string hexString)
        {
            int length = hexString.Length;

            // Expects an even number of hex digits in either case; with an odd length the last
            // Substring call runs past the end and throws.
            byte[] byteArray = new byte[length / 2];

            for (int i = 0; i < length; i += 2)
            {
                byteArray[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            }

            return byteArray;
        }

        private const string KEY = "YOUR_AES_KEY_16B";

        public static string Encrypt(string plainText)
        {
            using Aes aesAlg = Aes.Create();

            byte[] keyBytes = Encoding.UTF8.GetBytes(KEY);

            // Only the first 16 UTF-8 bytes of KEY are kept, which gives a 128-bit key.
            aesAlg.Key = keyBytes.Take(16).ToArray();

            aesAlg.GenerateIV();

            ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            using MemoryStream msEncrypted = new();
            msEncrypted.Write(aesAlg.IV, 0, aesAlg.IV.Length);

            // The writer and CryptoStream must be disposed before ToArray so the final padded
            // block reaches the buffer; ToArray still works on the closed MemoryStream.
            using (CryptoStream csEncrypted = new(msEncrypted, encryptor, CryptoStreamMode.Write))
            using (StreamWriter swEncrypted = new(csEncrypted))
            {
                swEncrypted.Write(plainText);
            }

            return ByteArrayToHexString(msEncrypted.ToArray());
        }

        public static string Decrypt(string cipherText)
        {
            using Aes aesAlg = Aes.Create();

            byte[] keyBytes = Encoding.UTF8.GetBytes(KEY);

            aesAlg.Key = keyBytes.Take(16).ToArray();

            byte[] cipherBytes = HexStringToByteArray(cipherText); 

            byte[] iv = new byte[16];

            // Input shorter than 16 bytes makes this copy throw.
            Array.Copy(cipherBytes, 0, iv, 0, iv.Length);

            aesAlg.IV = iv;
            byte[] encryptedBytes = new byte[cipherBytes.Length - iv.Length];
            Array.Copy(cipherBytes, iv.Length, encryptedBytes, 0, encryptedBytes.Length);

            ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

            using MemoryStream msEncrypted = new(encryptedBytes);
            using CryptoStream csEncrypted = new(msEncrypted, decryptor, CryptoStreamMode.Read);
            using StreamReader swEncrypted = new(csEncrypted);
            return swEncrypted.ReadToEnd();
        }
    }
}

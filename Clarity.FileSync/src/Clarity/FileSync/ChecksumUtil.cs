/*
 * Computes content checksums of a file or a byte array by turning either into a stream and hashing
 * it with the chosen algorithm. The standard hashes come back as upper-case hex without
 * separators, and QUICKXOR comes back as Base64 of its 20-byte register. Any algorithm type
 * without its own case falls back to SHA-256.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Clarity.FileSync
{
    /// <summary>
    /// Content checksums of files and byte arrays. CLARITYHASH is the product's own content fingerprint,
    /// here the SHA-256 of the content; QUICKXOR is the 160-bit XOR-and-shift hash that OneDrive reports.
    /// </summary>
    public static class ChecksumUtil
    {
        public static string ComputeSHA1(string fileName)
        {
            return GetChecksum(HashingAlgoTypes.SHA1, fileName);
        }

        public static string GetChecksum(HashingAlgoTypes type, string fileName)
        {
            // The file stream is opened for reading only and closed once the hash is done.
            using (var stream = File.OpenRead(fileName))
            {
                return GetChecksum(type, stream);
            }
        }

        public static string GetChecksum(HashingAlgoTypes type, byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return GetChecksum(type, stream);
            }
        }

        /// <summary>
        /// Hashes from the stream's current position to its end.
        /// </summary>
        private static string GetChecksum(HashingAlgoTypes type, Stream stream)
        {
            switch (type)
            {
                case HashingAlgoTypes.QUICKXOR:
                    return quickXor(stream);
                case HashingAlgoTypes.MD5:
                    return hex(MD5.Create(), stream);
                case HashingAlgoTypes.SHA1:
                    return hex(SHA1.Create(), stream);
                case HashingAlgoTypes.SHA384:
                    return hex(SHA384.Create(), stream);
                case HashingAlgoTypes.SHA512:
                    return hex(SHA512.Create(), stream);
                default:
                    // Every type not listed above, including CLARITYHASH, is hashed with SHA-256.
                    return hex(SHA256.Create(), stream);
            }
        }

        private static string hex(HashAlgorithm algorithm, Stream stream)
        {
            using (algorithm)
            {
                // BitConverter gives pairs such as "0A-FF"; removing the dashes leaves "0AFF".
                return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "");
            }
        }

        // Byte n is XORed into a circular 160-bit register at bit (n * 11) mod 160; the length is XORed into its last 8 bytes.
        private static string quickXor(Stream stream)
        {
            var register = new byte[20];
            var buffer = new byte[81920];
            long length = 0;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (var k = 0; k < read; k++, length++)
                {
                    // The byte's position in the whole stream, not in the buffer, fixes its bit,
                    // so results do not depend on read sizes; e.g. byte 15 goes to bit 165 mod 160
                    // = 5.
                    var bit = (int)(length * 11 % 160);
                    var shifted = buffer[k] << (bit % 8);
                    register[bit / 8] ^= (byte)shifted;
                    // The bits shifted past the byte spill into the next one, wrapping from byte
                    // 19 to byte 0; e.g. byte 14 lands at bit 154, in bytes 19 and 0.
                    register[(bit / 8 + 1) % 20] ^= (byte)(shifted >> 8);
                }
            }
            var lengthBytes = BitConverter.GetBytes(length);
            for (var i = 0; i < 8; i++)
            {
                // The 8 little-endian length bytes are XORed over register bytes 12 to 19.
                register[12 + i] ^= lengthBytes[i];
            }
            return Convert.ToBase64String(register);
        }
    }
}

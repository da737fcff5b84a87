/*
 * Builds firmware images for the tests and the CRC that closes each one, and writes them to the
 * temp folder. Make lays out the header and a fill pattern, then appends Crc32 of everything
 * before it.
 */
using System;
using System.IO;
using System.Linq;

namespace NKBootloader.Tests
{
    /// <summary>
    /// Firmware images as Form1.cs reads them: flasher size, RAM flasher, main
    /// program, CRC-32/BZIP2 of all bytes before it, low byte first.
    /// </summary>
    static class Images
    {
        public static byte[] Make(int flasherBytes, int mainBytes)
        {
            byte[] body = new byte[2 + flasherBytes + mainBytes];
            // The flasher size goes into two bytes, low byte first: 204 gives 0xCC, 0x00.
            body[0] = (byte)flasherBytes;
            body[1] = (byte)(flasherBytes >> 8);
            for (int i = 2; i < body.Length; i++)
            {
                // The pattern changes from byte to byte and from one 256-byte block to the next,
                // so a dropped or shifted byte changes the data.
                body[i] = (byte)(i * 7 + i / 256);
            }
            // BitConverter writes in host byte order, which is low byte first on little-endian
            // machines.
            return body.Concat(BitConverter.GetBytes(Crc32(body))).ToArray();
        }

        public static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                // Each byte enters the top bits, most significant bit first. Polynomial
                // 0x04C11DB7, all-ones start value, and the result is inverted.
                crc ^= (uint)b << 24;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
                }
            }
            return ~crc;
        }

        public static string Write(string name, byte[] data)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, data);
            return path;
        }
    }
}

/*
 * Computes a table-driven 32-bit CRC with polynomial 0x04C11DB7, most significant bit first,
 * starting from 0xFFFFFFFF with no final inversion, over all but the last four bytes of a buffer.
 */
using System;

namespace DesktopApplication.FirmwareUpgrade
{
    public class CRC32
    {
        #region Attributes
        private const uint POLYNOMIAL = 0x04c11db7;

        private readonly uint[] r_crc32Table;
        #endregion

        #region Methods
        private uint[] GenerateTable()
        {
            uint[] crc32Table = new uint[256];

            for (uint index = 0; index <= 255; index += 1)
            {
                uint tmp = index << 24;

                for (int internalIndex = 0; internalIndex < 8; internalIndex += 1)
                {
                    // Index 1 reaches the top bit after seven shifts, so the eighth step makes
                    // entry 1 the polynomial itself.
                    tmp = (tmp << 1) ^ ((tmp & 0x80000000) > 0 ? POLYNOMIAL : 0);
                }

                crc32Table[index] = tmp;
            }

            return crc32Table;
        }

        public byte[] Compute(byte[] buffer)
        {
            uint crc32 = 0;
            uint[] crc32Table = null;

            if ((r_crc32Table == null) || (r_crc32Table[128] != POLYNOMIAL))
            {
                crc32Table = GenerateTable();
            }
            else
            {
                crc32Table = r_crc32Table;
            }

            crc32 = 0xFFFFFFFF;

            // A 10-byte buffer hashes bytes 0 to 5; a buffer of four bytes or fewer hashes nothing
            // and yields 0xFFFFFFFF.
            for (int index = 0; index < (buffer.Length - 4); index += 1)
            {
                crc32 = (crc32 << 8) ^ crc32Table[((crc32 >> 24) ^ buffer[index]) & 0xFF];
            }

            // The four bytes come out in the machine's byte order.
            return BitConverter.GetBytes(crc32);
        }
        #endregion
    }
}

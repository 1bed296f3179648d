/*
 * Computes two additive checksums: a 16-bit sum over a run of words, and an 8-bit value that
 * brings a byte sum to zero.
 */
using System;

namespace xtr_flash_updater
{
    public static class ChecksumCalculator
    {
		private static byte[] table = new byte[256];
        /// <summary>
        /// Adds length words starting at data_block[index], wrapping modulo 65536; with length 0 it
        /// returns 0.
        /// </summary>
        public static UInt16 GetChecksum(UInt16[] data_block, UInt16 index, UInt16 length)
        {
            UInt16 checksum = 0;
            for (UInt16 i = 0; i != length; ++i )
            {
                checksum += data_block[i + index];
            }
            return checksum;
        }

        /// <summary>
        /// Takes the two's complement of the byte sum modulo 256, so the bytes plus the result
        /// total 0 modulo 256; for example, {0x10, 0x20} sums to 0x30 and gives 0xD0.
        /// </summary>
        public static byte CalcCrc(byte[] input, int len)
        {
            int total_crc = 0;
            int i;
            for (i = 0; i < len; ++i)
            {
                total_crc += input[i];
            }
            total_crc %= 256;
            byte tmp_crc = (byte)total_crc;
            tmp_crc = (byte)(~tmp_crc + 1);
            return tmp_crc;
        }
    }
}

using System;
using System.Globalization;

namespace xtr_flash_updater
{
    /// <summary>
    /// Reads the fields of one line of an Intel hex file: ':' LL AAAA TT data CC.
    /// </summary>
    public static class intelHexRecordInfo
    {
        /// <summary>
        /// The byte count of the data field, characters 1 to 2.
        /// </summary>
        public static byte Length(string line)
        {
            return Byte.Parse(line.Substring(1, 2), NumberStyles.HexNumber);
        }

        /// <summary>
        /// The 16-bit record address, characters 3 to 6.
        /// </summary>
        public static ushort Address(string line)
        {
            return UInt16.Parse(line.Substring(3, 4), NumberStyles.HexNumber);
        }

        /// <summary>
        /// The number of the 128-byte sector the record starts in; 0x1080 gives 0x21.
        /// </summary>
        public static ushort SectorAddress(string line)
        {
            return (ushort)(Address(line) / FlashSector.SectorSize);
        }
    }
}

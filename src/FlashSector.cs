using System;

namespace xtr_flash_updater
{
    /// <summary>
    /// This class represents a single flash sector.  
    /// This class will most importantly convert the
    /// sector number to a single set of commands that
    /// can be issued to the serial port.  In addition,
    /// this class can convert to a set of commands that
    /// are equivalent to a request for verifying the
    /// the sector's integrity.
    /// </summary>
    public class FlashSector
    {
        /// <summary>
        /// 128 bytes per sector; 512 sectors cover the 64 KiB image.
        /// </summary>
        public const Int32 SectorSize = 0x80;
        /// <summary>
        /// Erased flash reads as 0xFF, so a sector with only 0xFF bytes counts as empty.
        /// </summary>
        public const byte DefaultByte = 0xFF;

        /// <summary>
        /// The map containing the 128 memory locations(bytes).
        /// </summary>
        public Byte[] data { get; set; }

        /// <summary>
        /// Starting address of the sector.
        /// </summary>
        public Int32 StartAddress { get; set; }
        
        /// <summary>
        /// Creates a sector instance that is pointing to a specific place in memory (0,128,256...).
        /// </summary>
        public FlashSector(Int32 startAddress)
        {
            StartAddress = startAddress;
            data = new byte[SectorSize];
            for (int i = 0; i != SectorSize; i++)
            {
                data[i] = FlashSector.DefaultByte;
            }
        }

        /// <summary>
        /// Checks whether the sector is non empty.
        /// </summary>
        public Boolean isNonEmpty()
        {
            for (int i = 0; i != SectorSize; ++i)
            {
                if (data[i] != FlashSector.DefaultByte)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns an erase command string that will erase a given sector's data.
        /// </summary>
        public byte[] makeEraseCommand()
        {
            byte[] command = new byte[4];
            // BitConverter gives bytes in host order; index 0 is the low byte on little-endian
            // platforms.
            byte[] temp_addr = BitConverter.GetBytes(StartAddress);
            command[0] = 0x0B;
            command[1] = temp_addr[1];
            command[2] = temp_addr[0];
            command[3] = 0x01;
            return command;
        }

        /// <summary>
        /// Gives a 136-byte frame: a 0x0E header, 128 data bytes, then a 0x0C trailer, both
        /// carrying address high, address low and 0x80.
        /// </summary>
        public byte[] makeProgramCommand()
        {
            byte[] command = new byte[4];
            byte[] check_sum = new byte[4];
            byte[] temp_addr = BitConverter.GetBytes(StartAddress);
            byte[] program_block = new byte[command.Length + SectorSize + check_sum.Length];
            command[0] = 0x0E;
            check_sum[0] = 0x0C;
            command[1] = temp_addr[1];
            check_sum[1] = temp_addr[1];
            command[2] = temp_addr[0];
            check_sum[2] = temp_addr[0];
            // The 0x80 length fits in a byte, so the constant is assigned without a cast.
            command[3] = SectorSize;
            check_sum[3] = SectorSize;
            int i = 0;
            for (; i != command.Length; ++i)
            {
                program_block[i] = command[i];
            }

            for (int sec_index = 0; sec_index != SectorSize; ++sec_index, ++i)
            {
                program_block[i] = data[sec_index];
            }

            for (int cksum_index = 0; cksum_index != check_sum.Length; ++cksum_index, ++i)
            {
                program_block[i] = check_sum[cksum_index];
            }
            return program_block;
        }

        /// <summary>
        /// Returns the live data array, not a copy.
        /// </summary>
        public byte[] makeProgramReply()
        { 
            return this.data;
        }
    }
}

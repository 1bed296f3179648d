/*
 * Rebuilds the power supply's EEPROM blocks from the addresses given by the constants here into
 * the layout that EepromInformation gives. Each block is read word by word through EepromReader
 * and copied one word up into a zeroed array of the new size. Word 0 is then set to the 16-bit sum
 * of the other words. EepromWriter writes each word at its new address and checks it by reading it
 * back. The reader and writer share the serial port passed to the constructor, and RemapFlash runs
 * the whole sequence.
 */
using System;
using System.Collections.Generic;

namespace xtr_flash_updater
{
    public class FlashRemapper_219 : FlashRemapper
    {
        /// <summary>
        /// Each of these blocks is read as its size minus one words; for example, the configuration
        /// block reads 7 words from 0x78–0x7E.
        /// </summary>
        const UInt16 UserBlockSize = 21;
        const UInt16 UserBlockStartAddress = 0x00;


        const UInt16 ConfigurationStartAddress = 0x78;
        const UInt16 ConfigurationSize = 8;

        const UInt16 CalibrationStartAddress = 0x80;
        const UInt16 CalibrationSize = 32;

        const UInt16 ImmutableStartAddress = 0xF0;
        const UInt16 ImmutableSize = 16;

        const UInt16 LanStartAddress = 0x100;
        const UInt16 LanSize = 49;
        /// <summary>
        /// Holds 4, the user block count from EepromInformation.
        /// </summary>
        private UInt16 UserBlockNumber = EepromInformation.UserBlockNumber();

        public FlashRemapper_219(xtrSerialPort serial_port)
        {
            Reader = new EepromReader(serial_port);
            Writer = new EepromWriter(serial_port);
        }

        /// <summary>
        /// All three blocks are read and built before any write, so a failed read throws while the
        /// EEPROM is still unchanged. The same calibration array goes to both the calibration
        /// (0x110) and factory calibration (0x300) addresses. A word that fails verification
        /// throws, and the words already written stay written.
        /// </summary>
        public void RemapFlash()
        {
            UInt16 [] new_immu = GetNewImmutableBlock();
            UInt16[] new_config= GetNewConfigurationBlock();
            UInt16[] new_calib = GetNewCalibrationBlock();

            Writer.WriteDataBlock(EepromInformation.GetAddress(EepromSectors.CalibrationBlock), new_calib);
            Writer.WriteDataBlock(EepromInformation.GetAddress(EepromSectors.ImmutableBlock), new_immu);
            Writer.WriteDataBlock(EepromInformation.GetAddress(EepromSectors.ConfigurationBlock), new_config);
            Writer.WriteDataBlock(EepromInformation.GetAddress(EepromSectors.FactoryCalibrationBlock), new_calib);
        }

        private UInt16[] GetUserBlock(UInt16 block_number)
        {
            // Reads 20 words; block 2, for example, reads addresses 42–61.
            return Reader.GetDataBlock((UInt16)(block_number * UserBlockSize), UserBlockSize - 1);
        }

        /// <summary>
        /// block_number is used only for UserBlock. FactoryCalibrationBlock reads the same source
        /// data as CalibrationBlock.
        /// </summary>
        private UInt16[] GetOldBlock(EepromSectors sector, UInt16 block_number = 0)
        {
            switch (sector)
            {
                case EepromSectors.CalibrationBlock: 
                    return GetCalibrationBlock();
                
                case EepromSectors.ConfigurationBlock: 
                    return GetConfigurationBlock();

                case EepromSectors.FactoryCalibrationBlock: 
                    return GetCalibrationBlock();

                case EepromSectors.ImmutableBlock: 
                    return GetImmutableBlock();

                case EepromSectors.LanBlock: 
                    return GetLanBlock();

                case EepromSectors.UserBlock: 
                    return GetUserBlock(block_number);

                default: 
                    throw new UnknownFlashSector("Unkown flash sector");
            }
        }

        private UInt16[] GetConfigurationBlock()
        {
            return Reader.GetDataBlock(ConfigurationStartAddress, ConfigurationSize - 1);
        }

        private UInt16[] GetCalibrationBlock()
        {
            return Reader.GetDataBlock(CalibrationStartAddress, CalibrationSize - 1);
        }

        private UInt16[] GetImmutableBlock()
        {
            return Reader.GetDataBlock(ImmutableStartAddress, ImmutableSize - 1);
        }

        private UInt16[] GetLanBlock()
        {
            return Reader.GetDataBlock(LanStartAddress, LanSize - 1);
        }

        /// <summary>
        /// Each of the four 64-word user blocks gets its 20 read words in indices 1–20 and fixed
        /// words in 21–28. The remaining words stay zero, and the checksum goes in index 0.
        /// </summary>
        private UInt16[][] GetNewUserBlock()
        {
            UInt16[][] new_user_block = AllocateNewUserBlock();
            for (UInt16 i = 0; i != UserBlockNumber; ++i)
            {
                new_user_block[i] = ConvertBlock(EepromSectors.UserBlock, i);
                new_user_block[i][21] = 0x00;
                new_user_block[i][22] = 0x00;
                new_user_block[i][23] = 0x00;
                new_user_block[i][24] = 0x00;
                new_user_block[i][25] = 0x3CCC;
                new_user_block[i][26] = 0xCCCD;
                new_user_block[i][27] = 0x38D9;
                new_user_block[i][28] = 0xB717;
                new_user_block[i] = AddChecksumToBlock(new_user_block[i]);
            }
            return new_user_block;
        }

        private UInt16[] GetNewConfigurationBlock()
        {
            UInt16[] new_config = ConvertBlock(EepromSectors.ConfigurationBlock);
            new_config[10] = 0x0000; // This is where we set hardware fault reset to off
            new_config = AddChecksumToBlock(new_config);
            return new_config;
        }

        private UInt16[] GetNewCalibrationBlock()
        {
            // The 31 words read from 0x80–0x9E land in indices 1–31, filling the 32-word block.
            UInt16[] new_calib = ConvertBlock(EepromSectors.CalibrationBlock);

            // We leave it alone at the moment...
            new_calib = AddChecksumToBlock(new_calib);
            return new_calib;
        }

        private UInt16[] GetNewImmutableBlock()
        {
            // The 15 words read from 0xF0–0xFE fill indices 1–15, and indices 16–31 remain zero.
            UInt16[] new_immu = ConvertBlock(EepromSectors.ImmutableBlock);

            new_immu = AddChecksumToBlock(new_immu);
            return new_immu;
        }

        private UInt16[] GetNewLanBlock()
        {
            // Unlike the other builders, this one adds no checksum, so word 0 stays 0.
            UInt16[] new_lan = ConvertBlock(EepromSectors.LanBlock);

            return new_lan;
        }

        /// <summary>
        /// Copying from index 1 leaves word 0 free for the checksum. For a configuration block, the
        /// 7 read words go to indices 1–7 and indices 8–15 are zero.
        /// </summary>
        private UInt16[] ConvertBlock(EepromSectors sector, UInt16 block_number = 0)
        {
            UInt16[] old_block = GetOldBlock(sector, block_number);
            UInt16[] new_block = new UInt16[EepromInformation.GetSize(sector)];
            old_block.CopyTo(new_block, 1);
            for (UInt16 i = (UInt16)(old_block.Length + 1); i != EepromInformation.GetSize(sector); ++i)
            {
                new_block[i] = 0x00;
            }
            return new_block;
        }


        private UInt16[] AddChecksumToBlock(UInt16[] block)
        {
            // The sum skips word 0, so computing it again over a block that already holds its
            // checksum gives the same value. The array is changed in place and the same reference
            // is returned.
            UInt16 checksum = ChecksumCalculator.GetChecksum(block, 1, (UInt16)(block.Length - 1));
            block[0] = checksum;
            return block;
        }

        private UInt16[][] AllocateNewUserBlock()
        {
            // Allocates 4 zeroed arrays of 64 words, one per user block.
            UInt16[][] new_block = new UInt16[EepromInformation.UserBlockNumber()][];
            for (UInt16 i = 0; i != EepromInformation.UserBlockNumber(); ++i)
            {
                new_block[i] = AllocateBlock(EepromInformation.GetSize(EepromSectors.UserBlock));
            }
            return new_block;
        }

        private UInt16[] AllocateBlock(UInt16 length)
        {
            UInt16[] block_array = new UInt16[length];
            Array.Clear(block_array, 0, length);
            return block_array;
        }
        private EepromReader Reader { get; set; }
        private EepromWriter Writer { get; set; }
    }

}

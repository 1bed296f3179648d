/*
 * Maps each EepromSectors value to the word address where its block starts and to its size in
 * words. Any other value throws UnknownFlashSector. The remapper uses these values both as the
 * write addresses and as the lengths of the arrays it builds.
 */
using System;

namespace xtr_flash_updater
{
    public static class EepromInformation
    {
        /// <summary>
        /// Addresses count 16-bit words. The four 64-word user blocks fill 0x00–0xFF, so the
        /// configuration block starts right after them at 0x100.
        /// </summary>
        const UInt16 UserBlockStartAddress = 0x00;
        const UInt16 ConfigurationBlockStartAddress = 0x100;
        /// <summary>
        /// The calibration block follows the 16 configuration words (0x100–0x10F) and runs through
        /// 0x12F.
        /// </summary>
        const UInt16 CalibrationBlockStartAddress = 0x110;
        /// <summary>
        /// The factory calibration block occupies 0x300–0x31F, and the immutable block starts
        /// directly after it at 0x320.
        /// </summary>
        const UInt16 FactoryCalibrationBlockStartAddress = 0x300;
        const UInt16 ImmutableBlockStartAddress = 0x320;
        /// <summary>
        /// The LAN block, 64 words, spans 0x160–0x19F. This leaves 0x130–0x15F between it and the
        /// calibration block.
        /// </summary>
        const UInt16 LanBlockStartAddress = 0x160;

        const UInt16 UserBlockSize = 64;
        const UInt16 UserBlocks = 4;
        const UInt16 ConfigurationBlockSize = 16;
        const UInt16 CalibrationBlockSize = 32;
        const UInt16 FactoryCalibrationBlockSize = 32;
        const UInt16 ImmutableBlockSize = 32;
        const UInt16 LanBlockSize = 64;

        /// <summary>
        /// Every listed sector has its own case; the default only catches values outside the
        /// enumeration.
        /// </summary>
        public static UInt16 GetAddress(EepromSectors sector)
        {
            switch (sector)
            {
                case EepromSectors.CalibrationBlock:
                    return CalibrationBlockStartAddress;

                case EepromSectors.ConfigurationBlock:
                    return ConfigurationBlockStartAddress;

                case EepromSectors.FactoryCalibrationBlock:
                    return FactoryCalibrationBlockStartAddress;

                case EepromSectors.ImmutableBlock:
                    return ImmutableBlockStartAddress;

                case EepromSectors.LanBlock:
                    return LanBlockStartAddress;

                case EepromSectors.UserBlock:
                    return UserBlockStartAddress;

                default:
                    throw new UnknownFlashSector("Unkown flash sector");
            }
        }

        /// <summary>
        /// The returned size becomes the length of each new block array, so it must match the
        /// sector's span in the address map above.
        /// </summary>
        public static UInt16 GetSize(EepromSectors sector)
        {
            switch (sector)
            {
                case EepromSectors.CalibrationBlock:
                    return CalibrationBlockSize;

                case EepromSectors.ConfigurationBlock:
                    return ConfigurationBlockSize;

                case EepromSectors.FactoryCalibrationBlock:
                    return FactoryCalibrationBlockSize;

                case EepromSectors.ImmutableBlock:
                    return ImmutableBlockSize;

                case EepromSectors.LanBlock:
                    return LanBlockSize;

                case EepromSectors.UserBlock:
                    return UserBlockSize;

                default:
                    throw new UnknownFlashSector("Unkown flash sector");
            } 
        }

        /// <summary>
        /// Returns 4. The remapper uses this count both to allocate and to loop over user blocks.
        /// </summary>
        public static UInt16 UserBlockNumber()
        {
            return UserBlocks;
        }
    }
}

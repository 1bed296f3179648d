/*
 * Gives record type codes numbered sequentially from zero, and codes for miscellaneous-write
 * subfunctions.
 */
namespace xtr_flash_updater
{
    public enum recordTypes
    {
        ProgramUserCodeMemory = 0x00,
        EOF,
        SetSoftICEMode,
        MiscellaneousWrite,
        DisplayDeviceData,
        MiscellaneousRead,
        DirecLoadBaudRate,
        ResetSerialNumber,
        VerifySerialNumber,
        WriteSerialNumber,
        DisplaySerialNumber,
        ResetAndRunUserCode,
    }

    public enum miscellaneousWriteSubfunctions
    {
        EraseBlock0,
        ProgramSecurityBit,
        DoubleClock,
        /// <summary>
        /// This explicit value breaks the sequence, while the three members above take 0, 1 and 2.
        /// </summary>
        EraseSector = 0x08,
    }
}

/*
 * Names six EEPROM sector indices, numbered consecutively from zero through five.
 */
namespace xtr_flash_updater
{
    public enum EepromSectors
    {
        UserBlock = 0x00,
        ConfigurationBlock = 0x01,
        CalibrationBlock = 0x02,
        FactoryCalibrationBlock = 0x03,
        ImmutableBlock = 0x04,
        LanBlock = 0x05,
    }
}

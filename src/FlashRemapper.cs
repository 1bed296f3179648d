/*
 * Declares a one-method contract whose implementers perform flash remapping.
 */
namespace xtr_flash_updater
{
    public interface FlashRemapper
    {
        void RemapFlash();
    }
    
}

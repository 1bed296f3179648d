/*
 * Checks the Intel hex code against fixed strings and bytes: the records intelHexRecord builds
 * with their checksums, the sector number intelHexRecordInfo derives from an address, and the
 * sectors SSTFlash collects from a hex file with the erase and program commands each one builds.
 * Frame builds the expected program command for one 128-byte sector.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace xtr_flash_updater.Tests
{
    public class IntelHexTests
    {
        [Fact]
        public void NxpEraseAndReadBackRecordsCarryTheirChecksums()
        {
            // eraseFlashNXP erases sector 0x21 for a record at 0x1080, as start address "1080".
            Assert.Equal(0x21, intelHexRecordInfo.SectorAddress(":101080000000000000000000000000000000000060"));
            // The data field becomes 081080, with the subfunction byte first and the start address
            // after it. The bytes 03+03+08+10+80 sum to 0x9E, and its two's complement 0x62 ends
            // the record.
            intelHexRecord erase = new intelHexRecord(recordTypes.MiscellaneousWrite);
            erase.writeSubfunction = miscellaneousWriteSubfunctions.EraseSector;
            foreach (char ch in "1080")
            {
                erase.recordData.Enqueue(ch);
            }
            Assert.Equal(":0300000308108062", erase.AsString());

            // SerialFlashReader asks for 0000-007F with a DisplayDeviceData record.
            intelHexRecord readBack = new intelHexRecord(recordTypes.DisplayDeviceData);
            foreach (char ch in "0000007F00")
            {
                readBack.recordData.Enqueue(ch);
            }
            // Five data bytes give the count 05. The sum 05+04+7F is 0x88, so the checksum is
            // 0x78.
            Assert.Equal(":050000040000007F0078", readBack.AsString());
        }

        [Fact]
        public void SstProgramsOnlyTheSectorsTheFileFills()
        {
            // The extended linear address record holds no data for the flash.
            string file = ":020000040000FA\r\n" +
                          ":04018400010203046D\r\n" +
                          ":10008000101112131415161718191A1B1C1D1E1FF8\r\n" +
                          ":00000001FF\r\n";
            SSTFlash flash = new SSTFlash();
            flash.processHexFile(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(file))));

            // The sectors come back in order of start address, although the file gives 0x184
            // before 0x80. Only the two sectors that the data records touch appear.
            FlashSector[] sectors = flash.getModifiedSectors().ToArray();
            Assert.Equal(new[] { 0x80, 0x180 }, sectors.Select(sector => sector.StartAddress));
            // The second byte is the high byte of the sector start: 0x00 for 0x80 and 0x01 for
            // 0x180.
            Assert.Equal(new byte[] { 0x0B, 0x00, 0x80, 0x01 }, sectors[0].makeEraseCommand());
            Assert.Equal(new byte[] { 0x0B, 0x01, 0x80, 0x01 }, sectors[1].makeEraseCommand());

            byte[] low = Enumerable.Range(0x10, 16).Select(value => (byte)value).ToArray();
            // 0x184 lies four bytes into the sector at 0x180, so four 0xFF fill bytes come before
            // 01 02 03 04.
            byte[] high = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x01, 0x02, 0x03, 0x04 };
            Assert.Equal(Frame(0x00, low), sectors[0].makeProgramCommand());
            Assert.Equal(Frame(0x01, high), sectors[1].makeProgramCommand());
        }

        /// <summary>
        /// 0x0E hi 0x80 0x80, the sector's 128 bytes with 0xFF past the given ones, 0x0C hi 0x80 0x80.
        /// </summary>
        static byte[] Frame(byte high, byte[] data)
        {
            byte[] sector = Enumerable.Repeat((byte)0xFF, 128).ToArray();
            data.CopyTo(sector, 0);
            return new byte[] { 0x0E, high, 0x80, 0x80 }
                .Concat(sector)
                .Concat(new byte[] { 0x0C, high, 0x80, 0x80 })
                .ToArray();
        }
    }
}

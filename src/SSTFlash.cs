using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

namespace xtr_flash_updater
{
    /// <summary>
    /// This class represents the entire flash memory.  
    /// Most importantly this class will convert a hex 
    /// file into a single set of commands that can be
    /// issued to the power supply's serial port.
    /// In addition, this class can convert to a set
    /// of commands that are equivalent to a request
    /// for verifying the integrity of flash.
    /// </summary>
    public class SSTFlash
    {
        /// <summary>
        /// 512 sectors in total
        /// </summary>
        FlashSector[] sectors { get; set; }

        public const Int32 FlashSize = 0x10000;
        public const Int32 SectorNumber = 512;

        /// <summary>
        /// Creates an instance of flash memory.
        /// </summary>
        public SSTFlash()
        {
            sectors = new FlashSector[SectorNumber];
            for (int i = 0; i != SectorNumber; ++i)
            {
                sectors[i] = new FlashSector(FlashSector.SectorSize * i);
            }
        }

        /// <summary>
        /// Returns a byte from a given address.
        /// </summary>
        public byte readByte(Int32 address)
        {
            // Addresses must be from 0 to 0xFFFF or the array access throws.
            return sectors[address / FlashSector.SectorSize].data[address % FlashSector.SectorSize];
        }

        /// <summary>
        /// Writes a byte to a memory.
        /// </summary>
        private void writeByte(Int32 address, Byte val)
        {
            sectors[address / FlashSector.SectorSize].data[address % FlashSector.SectorSize] = val;
        }

        /// <summary>
        /// Returns an enumerable list of non empty sectors, 
        /// ordered by the address they point at.
        /// </summary>
        public IEnumerable<FlashSector> getModifiedSectors()
        {
            // Runs as a parallel query; OrderBy puts the result back in address order for the
            // erase and program sequence.
            IEnumerable<FlashSector> modifiedSectors = sectors
                                            .AsParallel()
                                            .Where(elem => elem.isNonEmpty())
                                            .OrderBy(elem => elem.StartAddress).AsEnumerable<FlashSector>();
            return modifiedSectors;
        }

        /// <summary>
        /// Processes a single .hex record, writes to memory.
        /// </summary>
        private void processRecord(string hexRecord)
        {
            // Intel hex record: length, 16-bit address, record type, data, checksum. The checksum
            // is not checked here.
            const string data_pattern = @":(?<length>[0-9a-fA-F]{2})(?<address>[0-9a-fA-F]{4})(?<operation>[0-9a-fA-F]{2})(?<data>[0-9a-fA-F]*)(?<checksum>[0-9a-fA-F]{2})$";
            Regex dataParser = new Regex(data_pattern);
            Match match = dataParser.Match(hexRecord);
            // Lines that do not match, and records other than data (type 00), are skipped without
            // notice.
            if (match.Success && match.Groups["operation"].Value == "00")
            {
                // Only the 16-bit record address is used, so extended address records do not move
                // later data.
                Int32 start_address = Int32.Parse(match.Groups["address"].Value, NumberStyles.HexNumber);
                Int32 length = Int32.Parse(match.Groups["length"].Value, NumberStyles.HexNumber);
                String data = match.Groups["data"].Value;
                for (int i = 0; i != length; ++i)
                {
                    // A length byte bigger than the data present makes Substring throw.
                    byte dato = Byte.Parse(data.Substring(2 * i, 2), NumberStyles.HexNumber);
                    writeByte(start_address + i, dato);
                }
            }
        }

        /// <summary>
        /// Accepts a stream of hexidecimal records, uses 
        /// the processRecord to process each record and 
        /// write to memory.
        /// </summary>
        public void processHexFile(StreamReader reader)
        {
            IEnumerable<string> records = reader.AsEnumerable();
            foreach (string rec in records)
            {
                processRecord(rec);
            }
        }
    }
}

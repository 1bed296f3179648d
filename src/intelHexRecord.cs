using System;
using System.Collections.Generic;

namespace xtr_flash_updater
{
    /// <summary>
    /// A bootloader command laid out as an Intel hex record: ':', the byte count of the data
    /// field, address 0000, the record type, the data field and the checksum.
    /// </summary>
    public class intelHexRecord
    {
        private recordTypes recordType;

        public intelHexRecord(recordTypes recordType)
        {
            this.recordType = recordType;
            recordData = new Queue<char>();
        }

        /// <summary>
        /// The data field as hex characters, two to a byte.
        /// </summary>
        public Queue<char> recordData { get; private set; }

        /// <summary>
        /// Opens the data field of a MiscellaneousWrite record; other record types leave it out.
        /// </summary>
        public miscellaneousWriteSubfunctions writeSubfunction { get; set; }

        public string AsString()
        {
            string data = new string(recordData.ToArray());
            if (recordType == recordTypes.MiscellaneousWrite)
            {
                data = ((byte)writeSubfunction).ToString("X2") + data;
            }
            string record = (data.Length / 2).ToString("X2") + "0000" + ((byte)recordType).ToString("X2") + data;
            // The checksum is the two's complement of the byte sum of everything after the ':'.
            byte[] b_new = hexConverter.DataCompressor(record);
            return ":" + record + ChecksumCalculator.CalcCrc(b_new, b_new.Length).ToString("X2");
        }
    }
}

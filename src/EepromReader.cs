using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace xtr_flash_updater
{
    /// <summary>
    /// This class is used to read data from the power supply.
    /// </summary>
    public class EepromReader
    {
        const UInt16 FlashSize = 1024;
        private const string ReadCommand = @"DIAG:MEM:READ";

        /// <summary>
        /// Instantiates a reader to read from the power supply.
        /// </summary>
        /// <param name="serialPort">The serial port used to communicate with the power supply.</param>
        public EepromReader(xtrSerialPort serialPort)
        {
            SerialPort = serialPort;
        }

        /// <summary>
        /// This gets an array of data from the power supply.
        /// </summary>
        /// <param name="block_start_address">The address to start reading from.</param>
        /// <param name="block_length">The number of UInt16's to read.</param>
        /// <returns>An array of data.</returns>
        public UInt16[] GetDataBlock(UInt16 block_start_address, UInt16 block_length)
        {
            UInt16[] data_array = new UInt16[block_length];

            UInt16 read_address = block_start_address;
            for (UInt16 i = 0; i != block_length; ++i)
            {
                data_array[i] = GetWordAt(read_address);
                read_address += 1;
            }
            return data_array;
        }

        /// <summary>
        /// Gets the bit pattern at the specified address.
        /// </summary>
        /// <param name="address">The address to read from.</param>
        /// <returns>A bit pattern read from the specified address.</returns>
        public UInt16 GetWordAt(UInt16 address)
        {
            // The reply must contain a "0x" two-hex-digit label, then "= #h" and four hex digits;
            // only those four digits are parsed.
            Regex regex = new Regex(@"0x[0-9a-fA-F]{2}= #h(?<hex_data>[0-9a-fA-F]{4})");
            string reply = SerialPort.sendSCPICommand(FormReadCommand(address));
            Match match = regex.Match(reply);
            if (!match.Success)
            {
                // A reply with no match throws instead of returning a default value.
                throw new UnableToReadEepromData("Unable to read power supply EEPROM");
            }

            return UInt16.Parse(match.Groups["hex_data"].Value, NumberStyles.HexNumber);
        }

        private string FormReadCommand(UInt16 address)
        {
            StringBuilder writer = new StringBuilder(ReadCommand);
            // Gives, for example, "DIAG:MEM:READ #h0080".
            writer.AppendFormat(" #h{0:X4}", address);
            return writer.ToString();
        }

        private xtrSerialPort SerialPort { get; set; }
    }
}

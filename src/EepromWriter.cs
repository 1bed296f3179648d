using System;

namespace xtr_flash_updater
{
    /// <summary>
    /// This class is used to write to the power supply.
    /// </summary>
    public class EepromWriter
    {
        private const string WriteCommand = @"DIAG:MEM:WRITE";
        private const UInt16 WriteAttempts = 8;

        /// <summary>
        /// Instantiates a writer that writes using the provided serial port.
        /// </summary>
        /// <param name="serialPort">The serial port used to communicate with the power supply.</param>
        public EepromWriter(xtrSerialPort serialPort)
        {
            SerialPort = serialPort;
        }

        /// <summary>
        /// This writes to the specified address a bit pattern.
        /// </summary>
        /// <param name="address">The address to write to.</param>
        /// <param name="data">The bit pattern to write to the address.</param>
        public void WriteWordAt(UInt16 address, UInt16 data)
        {
            bool verified = false;
            UInt16 attempts = 0;
            // A reader on the same port does the verify read.
            EepromReader reader = new EepromReader(SerialPort);
            do
            {
                SerialPort.WriteLine(FormWriteCommand(address, data));
                // The pause gives the device time to finish the write before the read-back.
                System.Threading.Thread.Sleep(150);
                if (reader.GetWordAt(address) == data)
                {
                    verified = true;
                }
                else 
                {
                    verified = false;
                }
            } while(!verified && ++attempts != WriteAttempts);

            // A word that never reads back, such as a protected cell, ends the writes.
            if (!verified)
            {
                throw new SerialPortImproperDeviceResponseException();
            }
        }

        /// <summary>
        /// This writes a block of data to the power supply.
        /// </summary>
        /// <param name="startAddress">The starting address of the block to write to.</param>
        /// <param name="dataArray">The data to be written.</param>
        public void WriteDataBlock(UInt16 startAddress, UInt16[] dataArray)
        {
            // Addresses advance by one for each 16-bit word.
            UInt16 address = startAddress;
            foreach (UInt16 data in dataArray)
            {
                WriteWordAt(address, data);
                ++address;
            }
        }

        private string FormWriteCommand(UInt16 address, UInt16 data)
        {
            // Gives, for example, "DIAG:MEM:WRITE #h0110,#h1234".
            return String.Format("{0} #h{1:X4},#h{2:X4}", WriteCommand, address, data);
        }

        private xtrSerialPort SerialPort { get; set; }
    }
}

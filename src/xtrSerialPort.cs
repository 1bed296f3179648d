using System;
using System.Linq;
using System.Text;
using System.IO.Ports;

namespace xtr_flash_updater
{
    /// <summary>
    /// This class manages communication in/out of the serial port.
    /// </summary>
    public class xtrSerialPort : SerialPort
    {
        /// <summary>
        /// Fixed framing of 8 data bits, no parity, one stop bit and no handshake, sent as ASCII.
        /// </summary>
        const byte dataBits             = 8;
        const Parity parity             = Parity.None;
        const StopBits stopBits         = StopBits.One;
        const Handshake handShake       = Handshake.None;
        const UInt16 readTimeout        = 10000;
        const UInt16 writeTimeout       = 1000;
        const string successfulExecutionCode    = ".";
        const string checksumFailureCode        = "X";
        const string flashFailureCode           = "F";
        const string unsupportedCommandCode     = "N";
        const string invalidResponseCode        = "E";
        const UInt16 retryAttempts              = 8;

        /// <summary>
        /// Creates an instance of this class for the speicfied comport
        /// and baudrate.
        /// </summary>
        /// <param name="comPort">The port to listen to.</param>
        /// <param name="baudRate">Speed of the data transmission.</param>
        public xtrSerialPort(String comPort, UInt16 baudRate) : base(comPort, baudRate, parity, dataBits, stopBits)
        {
            base.Encoding = System.Text.Encoding.ASCII;
            base.Handshake = handShake;
            base.ReadTimeout = readTimeout;
            base.WriteTimeout = writeTimeout;
            // By default Write sends text with no CR added. WriteLine ends lines with CR, even
            // before the first read.
            NewLineForWrite = false;
            NewLine = "\r";
        }


        public Boolean NewLineForWrite { get; set; }

        /// <summary>
        /// Reads a response from the serial port.
        /// </summary>
        public new string ReadLine()
        {
            // NewLine is reset to CR on every read, so a read ends at CR no matter what the last
            // caller set.
            NewLine = "\r";
            
            try
            {
                return base.ReadLine();
            }
            catch (InvalidOperationException exception)
            {
                throw new SerialPortInvalidOperationException("Attempting to read on a COM port that is not open", exception);
            }
            catch (TimeoutException exception)
            {
                throw new SerialPortTimeoutException("Read operation timed out", exception);
            }
        }

        /// <summary>
        /// Writes a line to the serial port.
        /// </summary>
        public new void WriteLine(String text)
        {
            try
            {
                // base.WriteLine adds the current NewLine string, which the constructor and every
                // read set to CR.
                base.WriteLine(text);
            }
            catch (ArgumentNullException exception)
            {
                throw new SerialPortArgumentNullException("Writing a null string to the serial port", exception);
            }
            catch (InvalidOperationException exception)
            {
                throw new SerialPortInvalidOperationException("Writing to a serial port that is not open", exception);
            }
            catch (TimeoutException exception)
            {
                throw new SerialPortTimeoutException("Write to the serial port has timed out", exception);
            }
        }

        public new void Write(string text)
        {
            if (NewLineForWrite)
                text += "\r";
            
            try
            {
                base.Write(text);
            }
            catch (ArgumentNullException exception)
            {
                throw new SerialPortArgumentNullException("Writing a null string to the serial port", exception);
            }
            catch (InvalidOperationException exception)
            {
                throw new SerialPortInvalidOperationException("Writing to a serial port that is not open", exception);
            }
            catch (TimeoutException exception)
            {
                throw new SerialPortTimeoutException("Write to the serial port has timed out", exception);
            }
        }

        /// <summary>
        /// This sends an SCPI command to the power supply and fetches the response.
        /// </summary>
        /// <param name="command">The SCPI command to send.</param>
        /// <returns>The power supply's response to the issued command.</returns>
        public String sendSCPICommand(String command)
        {
            // Sends and reads up to 8 times; only timeouts lead to a retry, and the last timeout
            // is thrown again.
            String response = null;
            Boolean retryTransmit = false;
            const string commandDelimeter = "\r";
            for (UInt16 i = 0; i != retryAttempts; ++i)
            {
                WriteLine(command);

                try
                {
                    // This assignment is overwritten inside ReadLine, so the reply ends at CR and
                    // any LF is left at the start of the next reply.
                    NewLine = "\r\n";
                    response = ReadLine();
                    NewLine = commandDelimeter;
                }
                catch (SerialPortTimeoutException)
                {
                    if (i == retryAttempts - 1)
                    {
                        throw; //All retries failed
                    }

                    retryTransmit = true;
                }
                
                if (!retryTransmit)
                {
                    return response;
                }

                retryTransmit = false;
            }

            // Reached only when retryAttempts is 0.
            throw new SerialPortImproperDeviceResponseException();
        }

        /// <summary>
        /// This sends a command to the power supply.
        /// </summary>
        /// <param name="command">The SCPI command to send.</param>
        public void transmitCommand(String command)
        {
            String response = null;
            Boolean retryTransmit = false;

            for (UInt16 i = 0; i != retryAttempts; ++i)
            {
                Write(command);

                try
                {
                    response = ReadLine();
                }
                catch (SerialPortTimeoutException)
                {
                    if (i == retryAttempts - 1)
                    {
                        throw;
                    }
                    
                    retryTransmit = true;
                }
                
                if (!retryTransmit &&
                        response.Contains(successfulExecutionCode) &&
                        response.Contains(command))
                {
                    return;
                }

                retryTransmit = false;
            }

            throw new SerialPortImproperDeviceResponseException();
        }
    }
}

using System;

namespace xtr_flash_updater
{
    /// <summary>
    /// This exception is thrown when something unexpected
    /// is received from the power supply.
    /// </summary>
    public class SerialPortImproperDeviceResponseException : Exception
    {
        /// <summary>
        /// Thrown when every retry got a reply but none held the expected success text.
        /// </summary>
        private const string message = "Power supply failed to respond back with successful completion character";
        public SerialPortImproperDeviceResponseException() : base(message) { }
    }

    /// <summary>
    /// Thrown when the serial port is inaccessiable due to content restrictions
    /// such as program permissions or the specified port being in use.
    /// </summary>
    public class SerialPortUnauthorizedAccessException : Exception
    {
        public SerialPortUnauthorizedAccessException(String message) : base(message) { }
        public SerialPortUnauthorizedAccessException(String message, Exception originator) : base(message, originator) { }
    }

    /// <summary>
    /// Thrown in the event of an invalid argument (baudRate, port name, encoding)
    /// </summary>
    public class SerialPortArgumentException : Exception
    {
        public SerialPortArgumentException(String message) : base(message) { }
        public SerialPortArgumentException(String message, Exception originator) : base(message, originator) { }
    }

    /// <summary>
    /// Thrown when baudRate, dataBits, parity, StopBits, or Handshake specify an
    /// invalid value.
    /// </summary>
    public class SerialPortArgumentOutOfRangeException : Exception
    {
        public SerialPortArgumentOutOfRangeException(String message) : base(message) { }
        public SerialPortArgumentOutOfRangeException(String message, Exception originator) : base(message, originator) { }
    }

    /// <summary>
    /// Thrown in the event that the communcation to the serial port fails for a 
    /// number of unknown reasons.
    /// </summary>
    public class SerialPortIOException : Exception
    {
        public SerialPortIOException(String message) : base(message) { }
        public SerialPortIOException(String message, Exception originator) : base(message, originator) { }
    }

    /// <summary>
    /// Thrown when trying to read and there is no read operation occuring.
    /// Or when attempting to set attributes such as baud rate on a serial port
    /// thats not open.
    /// </summary>
    public class SerialPortInvalidOperationException : Exception
    {
        public SerialPortInvalidOperationException(String message) : base(message) { }
        public SerialPortInvalidOperationException(String message, Exception originator) : base(message, originator) { }
    }

    /// <summary>
    /// Thrown if the serial port has timed out waiting for data.
    /// </summary>
    public class SerialPortTimeoutException : Exception
    {
        public SerialPortTimeoutException(String message) : base(message) { }
        public SerialPortTimeoutException(string message, Exception originator) : base(message, originator) { }
    }

    /// <summary>
    /// Optional exception.  Thrown if the call was on a null serial port.
    /// </summary>
    public class SerialPortArgumentNullException : Exception
    {
        public SerialPortArgumentNullException(String message) : base(message) { }
        public SerialPortArgumentNullException(string message, Exception originator) : base(message, originator) { }
    }

    /// <summary>
    /// Each wrapper gives a domain-specific type for the framework exception passed as the
    /// originator.
    /// </summary>
    public class HexFileSecurityException : Exception
    {
        public HexFileSecurityException(string message) : base(message) { }
        public HexFileSecurityException(string message, Exception originator) : base(message, originator) { }
    }

    public class HexFileFileNotFoundException : Exception
    {
        public HexFileFileNotFoundException(string message) : base(message) { }
        public HexFileFileNotFoundException(string message, Exception originator) : base(message, originator) { }
    }

    public class HexFileUnauthorizedAccessException : Exception
    {
        public HexFileUnauthorizedAccessException(string message) : base(message) { }
        public HexFileUnauthorizedAccessException(string message, Exception originator) : base(message, originator) { }
    }

    public class HexFileDirectoryNotFoundException : Exception
    {
        public HexFileDirectoryNotFoundException(string message) : base(message) { }
        public HexFileDirectoryNotFoundException(string message, Exception originator) : base(message, originator) { }
    }

    public class UnableToReadEepromData : Exception
    {
        public UnableToReadEepromData(string message) : base(message) { }
        public UnableToReadEepromData(string message, Exception originator) : base(message, originator) { }
    }

    public class UnknownFlashSector : Exception
    {
        private const string default_error = "Unkown flash sector";
        /// <summary>
        /// A call with no message uses the default text.
        /// </summary>
        public UnknownFlashSector(string message = default_error) : base(message) { }
        public UnknownFlashSector(string message, Exception originator) : base(message, originator) { }
    }

    public class SSTBootloaderProtocolException : Exception
    {
        private const string default_error = "SST Bootloader Protocol Broken";
        public SSTBootloaderProtocolException(string message = default_error) : base(message) { }
        public SSTBootloaderProtocolException(string message, Exception originator) : base(message, originator) { }
    }
}

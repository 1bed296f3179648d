/*
 * Exposes the names of the serial ports currently present, as reported by SerialPort.GetPortNames.
 */
using System.Collections.Generic;
using System.IO.Ports;


namespace xtr_flash_updater
{
    public static class PortHelper
    {
        public static IEnumerable<string> GetPortNames()
        {
            return SerialPort.GetPortNames();
        }
    } 
}

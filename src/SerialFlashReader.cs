/*
 * Reads flash contents back from the power supply as text lines and yields them lazily. No serial
 * traffic starts until enumeration does. For each 128-address window it sends a request naming the
 * start and end addresses. It then discards one reply line and yields the next eight. After each
 * window it updates the progress field on _fu.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace xtr_flash_updater
{
    public static class SerialFlashReader
    {
        /// <summary>
        /// Must be assigned before enumeration reaches the end of the first window, because it is
        /// dereferenced there.
        /// </summary>
        public static xtrFlashUpdater _fu;

        const ushort _addressIncrement = 0x80; //Increments of 128
        const ushort _addressPerRead = 16;
        public static IEnumerable<string> AsEnumerable(this xtrSerialPort sp)
        {
            String line = string.Empty;
            UInt16 start = 0;
            char[] LINE_BREAKS = new char[] { '\r', '\n' };
            // Starts run 0, 0x80, …, 0xFF00. The last window covers 0xFF00–0xFF7F, and the next
            // start, 65408, ends the loop.
            while (start < 65407)   // 65407 is the last address we would like to read from
            {
                intelHexRecord record = new intelHexRecord(recordTypes.DisplayDeviceData);

                // The request data is start as four hex digits, then end as four, then "00"; for
                // start 0x0080 this gives "008000FF00".
                foreach (char ch in start.ToString("X4").ToCharArray())
                {
                    record.recordData.Enqueue(ch);
                }
                UInt16 end = (UInt16)(start + _addressIncrement - 1);
                foreach (char ch in end.ToString("X4").ToCharArray())
                {
                    record.recordData.Enqueue(ch);
                }
                record.recordData.Enqueue('0');
                record.recordData.Enqueue('0');

                sp.Write(record.AsString());
                // The first reply line is read and discarded; only the eight lines after it are
                // yielded.
                sp.ReadLine();

                for (UInt16 i = 0; i != 8; ++i)
                {
                    line = sp.ReadLine().TrimEnd(LINE_BREAKS);
                    yield return line;
                }

                start += _addressIncrement;
                // Truncates toward zero; after the last window this gives 65408 × 100 / 65535 =
                // 99.8, stored as 99.
                _fu.verifyPercentDone = (int)((decimal)(start) * 100 / 65535);
            }
        }
    }
}

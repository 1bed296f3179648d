using System;
using System.Collections.Generic;
using System.IO;

namespace xtr_flash_updater
{
    /// <summary>
    /// Extension class that enables me to use LINQ with
    /// the STreamReader.  This class will essentially return
    /// a enumerable list of strings representing each line of
    /// data in the file.  This class can be used to aid to
    /// convert a hex file into binary data.
    /// </summary>
    public static class LinqToTextReader
    {
        /// <summary>
        /// Reads lazily one line at a time; the reader must stay open until enumeration is done.
        /// </summary>
        public static IEnumerable<string> AsEnumerable(this TextReader reader)
        {
            String line;
            while((line = reader.ReadLine()) != null)
            {
                yield return line;
            }
        }
    }
}

/*
 * Converts between hex digit characters and their 4-bit values. It can pack pairs of digits into
 * bytes or keep one value per character.
 */
using System;
using System.Linq;

namespace xtr_flash_updater
{
    public static class hexConverter
    {
        /// <summary>
        /// A letter is upper-cased and offset from 'A', so 'a' and 'A' both give 10; characters
        /// that are neither digits nor letters throw.
        /// </summary>
        public static byte ToByte(char ch)
        {
            if (char.IsDigit(ch))
                return (byte)(ch - '0');
            if (char.IsLetter(ch))
            {
                return (byte)(char.ToUpper(ch) - 'A' + 10);
            }
            throw new ArgumentException();
        }

        /// <summary>
        /// Maps 0–9 to '0'–'9' and 10–15 to 'A'–'F'; any value above 15 throws.
        /// </summary>
        public static char ToChar(byte bt)
        {
            if (bt > 0x0f)           // Only converting from 0 to 15
                throw new ArgumentException();
            if (bt < 10)
                return (char)(bt + '0');
            else
                return (char)((bt - 10) + 'A');
        }

        public static string ToString(byte[] bt_array)
        {
            return new string(bt_array.Select( a_byte => ToChar(a_byte) ).ToArray());
        }

        /// <summary>
        /// Packs each digit pair into one byte with the high nibble first; "1A3F" gives {0x1A,
        /// 0x3F}. An odd trailing character is dropped.
        /// </summary>
        public static byte[] DataCompressor(string str)
        {
            byte[] out_byte_array = new byte[(str.Length) / 2];

            for (int i = 0; i != out_byte_array.Length; ++i)
            {
                out_byte_array[i] = (byte)((ToByte(str[2 * i]) << 4) + ToByte(str[2 * i + 1]));
            }
            return out_byte_array;
        }

        /// <summary>
        /// Returns one value per character without packing; "1A" gives {1, 10}.
        /// </summary>
        public static byte[] ToArray(string str)
        {
            return str.Select(character => ToByte(character)).ToArray();
        }
    }
}

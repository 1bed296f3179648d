/*
 * Runs xtrSerialPort and the EEPROM classes against a PseudoTerminal whose answer function plays
 * the unit. Records are echoed back with '.' for success or 'X' otherwise. Eeprom keeps a
 * dictionary of words behind DIAG:MEM:READ and DIAG:MEM:WRITE, so a test can check what was stored
 * after the port closes. Each test opens the port inside the terminal's using, so the port is
 * disposed before the slave side is closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace xtr_flash_updater.Tests
{
    public class SerialPortTests
    {
        /// <summary>
        /// IntelHexTests builds and checks this record. Its byte count 03 lets PseudoTerminal find
        /// the record's end without a CR.
        /// </summary>
        const string EraseRecord = ":0300000308108062";

        [Fact]
        public void TransmitCommandReturnsWhenTheReplyEchoesTheRecordWithSuccess()
        {
            List<string> received = new List<string>();
            using (PseudoTerminal unit = new PseudoTerminal(command => { received.Add(command); return command + ".\r"; }))
            using (xtrSerialPort sp = Open(unit))
            {
                sp.transmitCommand(EraseRecord);
            }
            // Exactly one command arrived: a reply that echoes the record and adds '.' ends
            // transmitCommand without a resend.
            Assert.Equal(new[] { EraseRecord }, received);
        }

        [Fact]
        public void TransmitCommandThrowsAfterEightRepliesWithoutSuccess()
        {
            int sent = 0;
            using (PseudoTerminal unit = new PseudoTerminal(command => { ++sent; return command + "X\r"; }))
            using (xtrSerialPort sp = Open(unit))
            {
                Assert.Throws<SerialPortImproperDeviceResponseException>(() => sp.transmitCommand(EraseRecord));
            }
            // Eight records reached the unit before the exception, each answered with 'X' in place
            // of '.'.
            Assert.Equal(8, sent);
        }

        [Fact]
        public void GetWordAtThrowsOnAReplyWithoutAValue()
        {
            using (PseudoTerminal unit = new PseudoTerminal(command => "0x80=\r"))
            using (xtrSerialPort sp = Open(unit))
            {
                Assert.Throws<UnableToReadEepromData>(() => new EepromReader(sp).GetWordAt(0x80));
            }
        }

        [Fact]
        public void SendSCPICommandEndsTheFirstCommandWithCarriageReturn()
        {
            using (PseudoTerminal unit = new PseudoTerminal(command => command + "\r"))
            using (xtrSerialPort sp = Open(unit))
            {
                // TakeCommand passes on a non-record command only once its CR arrives, so any
                // reply shows the CR was sent. The echoed CR is not part of the returned string.
                Assert.Equal("*IDN?", sp.sendSCPICommand("*IDN?"));
            }
        }

        [Fact]
        public async Task WriteWordAtWritesAgainUntilTheWordReadsBack()
        {
            Dictionary<int, int> memory = new Dictionary<int, int>();
            using (PseudoTerminal unit = new PseudoTerminal(Eeprom(memory, 1)))
            using (xtrSerialPort sp = Open(unit))
            {
                // With writesLost at 1 the first write is dropped, so 0x110 holds 0x1234 only if
                // WriteWordAt wrote it again.
                new EepromWriter(sp).WriteWordAt(0x110, 0x1234);
            }
            Assert.Equal(0x1234, memory[0x110]);

            // A unit that never stores the word is given up on after eight writes.
            using (PseudoTerminal unit = new PseudoTerminal(Eeprom(memory, int.MaxValue)))
            using (xtrSerialPort sp = Open(unit))
            {
                // 0x120 is never stored and keeps reading 0x1120. The 30-second WaitAsync makes a
                // writer that never gives up fail the test instead of hanging it.
                await Assert.ThrowsAsync<SerialPortImproperDeviceResponseException>(() =>
                    Task.Run(() => new EepromWriter(sp).WriteWordAt(0x120, 0x1234)).WaitAsync(TimeSpan.FromSeconds(30)));
            }
        }

        [Fact]
        public void RemapFlashRewritesTheOldBlocksInTheNewLayout()
        {
            Dictionary<int, int> memory = new Dictionary<int, int>();
            using (PseudoTerminal unit = new PseudoTerminal(Eeprom(memory)))
            using (xtrSerialPort sp = Open(unit))
            {
                new FlashRemapper_219(sp).RemapFlash();
            }

            // Old calibration 0x80-0x9E, configuration 0x78-0x7E and immutable 0xF0-0xFE.
            int[] calibration = Block(32, 0x80, 31);
            // Words throws on any address never written, so these checks also need every slot to
            // be written, zeros included.
            Assert.Equal(calibration, Words(memory, 0x110, 32));
            Assert.Equal(calibration, Words(memory, 0x300, 32));
            Assert.Equal(Block(16, 0x78, 7), Words(memory, 0x100, 16));
            Assert.Equal(Block(32, 0xF0, 15), Words(memory, 0x320, 32));
        }

        static xtrSerialPort Open(PseudoTerminal unit)
        {
            xtrSerialPort sp = new xtrSerialPort(unit.Name, 9600);
            sp.Open();
            return sp;
        }

        /// <summary>
        /// Answers DIAG:MEM:READ and stores DIAG:MEM:WRITE as the unit does, losing the first
        /// writesLost writes. A word never written reads as 0x1000 + its address.
        /// </summary>
        static Func<string, string> Eeprom(Dictionary<int, int> memory, int writesLost = 0)
        {
            return command =>
            {
                Match write = Regex.Match(command, @"^DIAG:MEM:WRITE #h(\w{4}),#h(\w{4})$");
                if (write.Success)
                {
                    // The post-decrement compares the old count. With 1, the first write is
                    // dropped and later writes are stored; int.MaxValue drops every write a test
                    // makes.
                    if (writesLost-- <= 0)
                    {
                        memory[Hex(write.Groups[1].Value)] = Hex(write.Groups[2].Value);
                    }
                    // A null answer makes PseudoTerminal send nothing, so a write gets no reply.
                    return null;
                }
                int address = Hex(Regex.Match(command, @"^DIAG:MEM:READ #h(\w{4})$").Groups[1].Value);
                int word;
                if (!memory.TryGetValue(address, out word))
                {
                    word = 0x1000 + address;
                }
                // Only the low address byte is echoed: reading 0x110 while it holds 0x1234 gives
                // "0x10= #h1234".
                return String.Format("0x{0:X2}= #h{1:X4}\r", address & 0xFF, word);
            };
        }

        static int Hex(string digits)
        {
            return int.Parse(digits, NumberStyles.HexNumber);
        }

        static int[] Words(Dictionary<int, int> memory, int start, int length)
        {
            int[] words = new int[length];
            for (int i = 0; i != length; ++i)
            {
                words[i] = memory[start + i];
            }
            return words;
        }

        /// <summary>
        /// A new block: the old words from oldStart in slots 1 onward, zeros after them, and the
        /// 16-bit sum of slots 1 onward in slot 0.
        /// </summary>
        static int[] Block(int size, int oldStart, int oldWords)
        {
            int[] block = new int[size];
            for (int i = 0; i != oldWords; ++i)
            {
                block[i + 1] = 0x1000 + oldStart + i;
                // The mask keeps slot 0 to 16 bits. For calibration, the 31 words 0x1080 to 0x109E
                // sum to 0x20151, which is stored as 0x0151.
                block[0] = (block[0] + block[i + 1]) & 0xFFFF;
            }
            return block;
        }
    }
}

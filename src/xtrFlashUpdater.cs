/*
 * Updates an instrument's firmware over a serial port from an Intel HEX file, taking it through
 * connect, erase, program and verify steps while exposing progress and status as change-notifying
 * properties for data binding. reprogramFlash opens the port and hands the file to programReader.
 * programReader picks the bootloader family from the running firmware's *IDN? reply and the
 * version in the hex file name, and falls back to an SST handshake when that fails. NXP and Atmel
 * then get text hex records and a read-back check in verifyFlash, while SST gets binary commands
 * checked by sendCommandGetResponse. All steps share the port in sp, which they open, close and,
 * for SST, switch in baud rate, so they must run in the order programReader uses.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Threading;
using System.Linq;
using System.Collections.Concurrent;

using xtr_flash_updater.Properties;

namespace xtr_flash_updater
{
    public class xtrFlashUpdater : INotifyPropertyChanged
    {
        public const int address = 0x0001;

        //Status Bar Constants
        public const int defaultProgressBarStatus = 0;
        public const uint flashSectorSize = 0x0080;	
        public const uint flashSize = 0x10000;
        /// <summary>
        /// 128-byte sectors in a 64 KiB flash: 0x10000 / 0x80 gives 512 sectors.
        /// </summary>
        public const uint flashSectors = flashSize / flashSectorSize;
        /// <summary>
        /// Status bars start hidden; displayStatusBars(Visible) shows them at the start of a run.
        /// </summary>
        public const Visibility defaultVisibility = Visibility.Hidden;

        /// <summary>
        /// Floor for the firmware version parsed from the *IDN? reply in checkFirmwareVersion, and
        /// for any version passed to checkHexFileVersionRange.
        /// </summary>
        public static readonly decimal minimumFlashVersionSupported = 2.29M;
        /// <summary>
        /// Floor for the version parsed from the hex file name in checkFirmwareVersion.
        /// </summary>
        public static readonly decimal minimumHexVersionSupported = 3.01M;
        /// <summary>
        /// programReader resets this to false at its start and sets it true when the chosen hex
        /// file does not match the detected bootloader family, then returns without erasing
        /// anything.
        /// </summary>
        public bool bInvalidFirmware;
        /// <summary>
        /// In programReader, hex file versions at or above 4.00 count as Atmel images and lower
        /// versions count as NXP images.
        /// </summary>
        public static readonly decimal minimumAtmelHexVersionSupported = 4.00M;

        /// <summary>
        /// The baud rate arrives as a ushort but is stored in the int baudRate property. The
        /// setters fire PropertyChanged here, but no handler can be attached before construction
        /// ends.
        /// </summary>
        public xtrFlashUpdater(string hexFileName, ushort baudRate, string comPort)
        {
            this.hexFileName = hexFileName;
            this.baudRate = baudRate;
            this.comPort = comPort;
            _infoText = string.Empty;
            this.erasePercentDone = defaultProgressBarStatus;
            this.programPercentDone = defaultProgressBarStatus;
            this.verifyPercentDone = defaultProgressBarStatus;
            this.eraseVisibility = defaultVisibility;
            this.programVisibility = defaultVisibility;
            this.verifyVisibility = defaultVisibility;
            // Idle starts true, and no other code in this class assigns it.
            this.Idle = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given property name. Every setter below calls it only
        /// after the value really changes, so bound views update once per new value.
        /// </summary>
        private void notifyPropertyChanged(string text)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(text));
        }
        private string _infoText;
        public string infoText
        {
            get { return _infoText; }
            set
            {
                // The static String.Equals treats two nulls as equal, so assigning null again
                // raises no event.
                if (!String.Equals(_infoText, value))
                {
                    _infoText = value;
                    this.notifyPropertyChanged("infoText");
                }
            }
        }
        private string _hexFileName;
        public string hexFileName
        {
            get { return _hexFileName; }
            set
            {
                if (!String.Equals(_hexFileName, value))
                {
                    _hexFileName = value;
                    this.notifyPropertyChanged("hexFileName");
                }
            }
        }
        private int _baudRate;
        /// <summary>
        /// Kept as an int. After a failed SST attempt at 57600, programReader copies it back onto
        /// the port's BaudRate.
        /// </summary>
        public int baudRate
        {
            get { return _baudRate; }
            set
            {
                if (_baudRate != value)
                {
                    _baudRate = value;
                    this.notifyPropertyChanged("baudRate");
                }
            }
        }
        private string _comPort;
        public string comPort
        {
            get { return _comPort; }
            set
            {
                if (!String.Equals(_comPort, value))
                {
                    _comPort = value;
                    this.notifyPropertyChanged("comPort");
                }
            }
        }
        //Status Bar Variables
        private int _erasePercentDone;
        private int _programPercentDone;
        private int _verifyPercentDone;

        private Visibility _eraseVisibility;
        private Visibility _programVisibility;
        private Visibility _verifyVisibility;
        private bool _Idle;
        //Status Bar Methods

        public int erasePercentDone
        {
            get { return _erasePercentDone; }
            // The progress setters are protected, so only this class or a subclass can move the
            // bars. verifyPercentDone alone has a public setter.
            protected set
            {
                if (this.erasePercentDone != value)
                {
                    _erasePercentDone = value;
                    this.notifyPropertyChanged("erasePercentDone");
                }
            }
        }
        public int programPercentDone
        {
            get { return _programPercentDone; }
            protected set
            {
                if (this.programPercentDone != value)
                {
                    _programPercentDone = value;
                    this.notifyPropertyChanged("programPercentDone");
                }
            }

        }
        public int verifyPercentDone
        {
            get { return _verifyPercentDone; }
            set
            {
                if (this.verifyPercentDone != value)
                {
                    _verifyPercentDone = value;
                    this.notifyPropertyChanged("verifyPercentDone");
                }
            }
        }
        public Visibility eraseVisibility
        {
            get { return _eraseVisibility; }
            protected set
            {
                if (this.eraseVisibility != value)
                {
                    _eraseVisibility = value;
                    this.notifyPropertyChanged("eraseVisibility");
                }

            }
        }

        public bool Idle
        {
            get { return _Idle; }
            set
            {
                if (this.Idle != value)
                {

                    _Idle = value;

                    this.notifyPropertyChanged("Idle");
                }
            }
        }

        public Visibility programVisibility
        {
            get { return _programVisibility; }
            protected set
            {
                if (this.programVisibility != value)
                {
                    _programVisibility = value;
                    this.notifyPropertyChanged("programVisibility");
                }
            }
        }
        public Visibility verifyVisibility
        {
            get { return _verifyVisibility; }
            protected set
            {
                if (this.verifyVisibility != value)
                {
                    _verifyVisibility = value;
                    this.notifyPropertyChanged("verifyVisibility");
                }
            }
        }

        /// <summary>
        /// Zeroes all three bars before changing their visibility, so a bar that is shown again
        /// starts from 0 rather than the previous run's value.
        /// </summary>
        protected void displayStatusBars(Visibility vis)
        {
            this.erasePercentDone = 0;
            this.programPercentDone = 0;
            this.verifyPercentDone = 0;
            this.eraseVisibility = vis;
            this.programVisibility = vis;
            this.verifyVisibility = vis;
        }
        /// <summary>
        /// Erases only the sectors that SSTFlash reports as modified, with one command per sector.
        /// Each command must be answered with the single byte 0xC0 in time, or an
        /// SSTBootloaderProtocolException ends the run.
        /// </summary>
        protected void eraseFlashSST(SSTFlash sstFlash, xtrSerialPort sp)
        {

            IEnumerable<FlashSector> modifiedSectors = sstFlash.getModifiedSectors();
            decimal eraseCount = 0; //keep track of progress bar
            // Dividing the count by 100 turns the later division into a percentage. With 4 sectors
            // totalErase is 0.04, and the first sector gives 1 / 0.04 = 25. With no sectors the
            // loop never runs, so the zero divisor is never used.
            decimal totalErase = modifiedSectors.Count() / (decimal)100;
            this.erasePercentDone = 0;


            // Every sector erase is acknowledged with the same byte, so one expected-reply array
            // serves the whole loop.
            byte[] eraseResponse = new byte[1]{0xc0};
            foreach (FlashSector fs in modifiedSectors)
            {

                string error = String.Format("Failed to erase sector {0}", fs.StartAddress);
                this.sendCommandGetResponse(sp, fs.makeEraseCommand(), eraseResponse, error);
                this.erasePercentDone = (int)(++eraseCount / totalErase);
            }
        }


        /// <summary>
        /// Programs the same modified-sector set the erase step used. Each sector's reply must
        /// equal exactly the bytes that its makeProgramReply builds.
        /// </summary>
        protected void programFlashSST(SSTFlash sstFlash, xtrSerialPort sp)
        {

            IEnumerable<FlashSector> modifiedSectors = sstFlash.getModifiedSectors();
            decimal programCount = 0; //keep track of progress bar
            decimal totalProgram = modifiedSectors.Count() / (decimal)100;
            this.programPercentDone = 0;
            this.verifyPercentDone = 0;

            string error;
            foreach (FlashSector fs in modifiedSectors)
            {
                error = String.Format("Failed to program sector {0}", fs.StartAddress);
                this.sendCommandGetResponse(sp, fs.makeProgramCommand(), fs.makeProgramReply(), error);


                this.programPercentDone = (int)(++programCount / totalProgram);
                // The SST branch of programReader has no read-back pass, so the verify bar simply
                // mirrors the program bar.
                this.verifyPercentDone = this.programPercentDone;

            }
        }

        /// <summary>
        /// Writes a fixed two-byte sequence and reads no reply.
        /// </summary>
        private void rebootSST(xtrSerialPort sp)
        {
            byte[] reboot = { 98, 98 };
            sp.Write(reboot, 0, reboot.Length);
        }

        /// <summary>
        /// Takes every record with a non-zero data length, reduces the records to distinct sector
        /// addresses and sends one erase record per sector. The parallel query keeps no order, so
        /// sectors may be erased in any order. Reading the records consumes the reader, which is
        /// why programFlashNXP seeks back to the start.
        /// </summary>
        protected void eraseFlashNXP(StreamReader reader, xtrSerialPort sp)
        {
            ParallelQuery<string> queryLine = from line in reader.AsEnumerable().AsParallel()
                                              where intelHexRecordInfo.Length(line) != 0
                                              select line;


            //Get a list of unique (by sector) flash addresses to be erased
            ParallelQuery<ushort> sectorAddresses = (from nir in queryLine
                                                     select intelHexRecordInfo.SectorAddress(nir)).Distinct();


            // Each of the sector addresses is turned into an erase command.
            ParallelQuery<intelHexRecord> eraseCommands = sectorAddresses.Select(addr =>
                                                          {
                                                              intelHexRecord eraseRecord = new intelHexRecord(recordTypes.MiscellaneousWrite);
                                                              eraseRecord.writeSubfunction = miscellaneousWriteSubfunctions.EraseSector;

                                                              //Convert the address into a 16-bit value
                                                              //this will be used to get a 16-bit address for the erase
                                                              //command.
                                                              eraseRecord.recordData.Enqueue(hexConverter.ToChar((byte)(addr >> 5)));
                                                              // For addr 0x2B (43), the three values handed to
                                                              // hexConverter.ToChar are 43 >> 5 = 1, (43 >> 1) &
                                                              // 0xF = 5 and (43 & 1) << 3 = 8, followed by a '0'.
                                                              eraseRecord.recordData.Enqueue(hexConverter.ToChar((byte)((addr >> 1) & 0x00F)));
                                                              eraseRecord.recordData.Enqueue(hexConverter.ToChar((byte)((addr & 0x001) << 3)));
                                                              eraseRecord.recordData.Enqueue('0'); //trailing zero
                                                              return eraseRecord;
                                                          });

            // ToArray runs the deferred parallel query here. Every erase record is built before
            // the first one is sent, and the count for the progress bar is known in advance.
            string[] preparedCommands = (from record in eraseCommands
                                         select record.AsString()).ToArray();
            decimal eraseCount = 0; //keep track of progress bar



            // Same percentage scheme as eraseFlashSST: count / (total / 100).
            decimal totalErase = preparedCommands.Length / (decimal)100;
            this.erasePercentDone = 0;
            foreach (var record in preparedCommands)
            {
                sp.transmitCommand(record);
                eraseCount++;
                this.erasePercentDone = (int)(eraseCount / totalErase);
            }


        }

        /// <summary>
        /// Erases with one fixed record instead of per-sector commands, so progress jumps straight
        /// from 0 to 100. ReadLine waits for the port's NewLine, which checkFirmwareVersionForAtmel
        /// set to "\r", or fails on the port's read timeout.
        /// </summary>
        protected void eraseFlashAtmel(StreamReader reader, xtrSerialPort sp)
        {
            sp.Write(":0100000307F5");
            Thread.Sleep(TimeSpan.FromMilliseconds(50.0));
            sp.ReadLine();
            this.erasePercentDone = 100;
        }

        /// <summary>
        /// Sent only after programming and verification succeed; it waits 50 ms and reads no reply.
        /// </summary>
        protected void startAtmelApplication(StreamReader reader, xtrSerialPort sp)
        {
            sp.Write(":03000003060000F4");

            Thread.Sleep(TimeSpan.FromMilliseconds(50.0));
        }

        protected void programFlashNXP(StreamReader reader, xtrSerialPort sp)
        {
            // The erase pass left the stream at its end, so it is rewound before the records are
            // read again.
            reader.BaseStream.Seek(0, SeekOrigin.Begin);
            //Order by record address (discarding all parallelism there really
            //isn't much for it to do.  Given this ordering, the buffer will
            //require much less allocation, and should be completely 
            //pre-allocated after the first flash sector's worth of data
            //is read in.
            string[] result = (from line in reader.AsEnumerable().AsParallel()
                               where intelHexRecordInfo.Length(line) != 0
                               orderby intelHexRecordInfo.Address(line)
                               select line).ToArray<string>();

            int total = result.Length;
            int cur = 0;
            foreach (var elem in result)
            {
                sp.transmitCommand(elem);
                // The percentage is computed in float as 100 * sent / total: with 250 records,
                // record 5 gives 2. When there are no records the loop body never runs, so total
                // is never used as a divisor.
                programPercentDone = (int)(100F * (++cur) / total);
            }
            // The Intel HEX end-of-file record closes the transfer after the data records.
            sp.transmitCommand(":00000001FF");
        }

        /// <summary>
        /// Repacks the file's data records into one contiguous image starting at address 0. The
        /// image is cut into 128-byte Intel HEX records with freshly computed checksums, sent in
        /// order and ended with the end-of-file record. Gaps between records, including any before
        /// the first record, are filled with 0xFF bytes.
        /// </summary>
        protected void programFlashAtmel(StreamReader reader, xtrSerialPort sp)
        {
            string record = string.Empty;
            // Holds the rebuilt records until all are built, so the progress bar can use their
            // final count.
            ObservableCollection<string> stringCollection = new ObservableCollection<string>();
            string finalRecord = string.Empty;



            // Rewinds so the query starts at the first line, whatever earlier steps have read.
            reader.BaseStream.Seek(0, SeekOrigin.Begin);
            //Order by record address (discarding all parallelism there really
            //isn't much for it to do.  Given this ordering, the buffer will
            //require much less allocation, and should be completely 
            //pre-allocated after the first flash sector's worth of data
            //is read in.
            string[] result = (from line in reader.AsEnumerable().AsParallel()
                               where intelHexRecordInfo.Length(line) != 0 && line.Substring(7, 2) == "00"
                               orderby intelHexRecordInfo.Address(line)
                               select line).ToArray<string>();

            // In a line ':LLAAAATT…CC', characters 3–6 hold the address, 7–8 the record type and 9
            // up to the last two the data. The query above keeps only type 00.
            string start_address = "0000";
            string current_address;
            // Address of the next rebuilt record. It starts at 0 and grows by 128 per full chunk,
            // regardless of where the input data begins.
            int current_address_int = 0;
            // Address just past the last appended byte. The gap up to the next record's address is
            // padded with FF.
            UInt16 expected_address = 0;
            UInt16 actual_address = 0;

            foreach (var elem in result)
            {
                current_address = elem.Substring(3, 4);
                actual_address = UInt16.Parse(current_address, System.Globalization.NumberStyles.HexNumber);
                // Example: with expected at 0x0000 and a first record at 0x0010, 16 'FF' pairs are
                // added. If that record has 16 data bytes, expected becomes 0x0020. A record that
                // overlaps, with an address below expected, gives a negative count and no padding.
                for (int i = 0; i < (actual_address - expected_address); i++)
                {
                    record = record + "FF";
                }
                expected_address = (UInt16)(actual_address + intelHexRecordInfo.Length(elem));

                // Skips ':' and the eight header characters and drops the two checksum characters,
                // so each line must end right after its checksum.
                record += elem.Substring(9, elem.Length - 11);
                // Data is appended in whole hex pairs, so the length is always even. A 128-byte
                // chunk (256 characters) is cut while one remains, so a gap filled with FF can
                // give several chunks for one input record.
                while (record.Length >= 256)
                {
                    finalRecord = (record.Substring(0, 256));
                    // X2 gives at least two hex digits and PadLeft makes four: 384 becomes "180"
                    // and then "0180".
                    start_address = current_address_int.ToString("X2");
                    start_address = start_address.PadLeft(4, '0');
                    // Prepends byte count 0x80 (128), the address and type 00, which are the
                    // fields the checksum covers along with the data.
                    finalRecord = "80" + start_address + "00" + finalRecord;
                    byte[] b_new = hexConverter.DataCompressor(finalRecord);
                    // The checksum comes from ChecksumCalculator.CalcCrc over the bytes that
                    // DataCompressor returns for the header and data text.
                    byte c = ChecksumCalculator.CalcCrc(b_new, b_new.Length);
                    string csum = c.ToString("X2");
                    finalRecord = ":" + finalRecord + csum;
                    stringCollection.Add(finalRecord);
                    record = record.Remove(0, 256);
                    current_address_int = current_address_int + 128;
                }
            }






            // Leftover data shorter than 128 bytes becomes a final record whose byte count is its
            // own length. For example, 100 hex characters are 50 bytes, written as "32".
            if (record.Length > 0)
            {
                start_address = current_address_int.ToString("X2");
                start_address = start_address.PadLeft(4, '0');
                int string_length = record.Length / 2;
                record = string_length.ToString("X2") + start_address + "00" + record;
                byte[] b_new = hexConverter.DataCompressor(record);
                byte c = ChecksumCalculator.CalcCrc(b_new, b_new.Length);
                string csum = c.ToString("X2");
                record = ":" + record + csum;
                stringCollection.Add(record);
            }
            int i_string = 0;
            foreach (var elem in stringCollection)
            {
                sp.transmitCommand(elem);
                // Same float percentage as programFlashNXP, with the rebuilt record count as the
                // total.
                programPercentDone = (int)(100F * (++i_string) / stringCollection.Count());
            }
            sp.transmitCommand(":00000001FF");
        }

        /// <summary>
        /// Reads the flash back through SerialFlashReader and expands both the file's data records
        /// and the read-back lines into one entry per byte address. It then counts the addresses
        /// present in both whose bytes differ. Because this is an inner join, addresses found only
        /// in the file or only in the read-back are not counted, so a partial read-back still
        /// passes if the bytes read match.
        /// </summary>
        protected bool verifyFlash(StreamReader reader, xtrSerialPort sp)
        {
            //Set the commands global data for this program run.
            SerialFlashReader._fu = this;


            // Rewound because the program pass left the reader at the end.
            reader.BaseStream.Seek(0, SeekOrigin.Begin);
            //convert the flashfile into a usable structure
            var organizedFile = from line in reader.AsEnumerable().AsParallel()
                                // Only data records (type 00) hold flash bytes.
                                where line.Substring(7, 2) == "00"
                                select new
                                {
                                    // Length(line) * 2 hex characters after the header are the
                                    // data, so the checksum is left out.
                                    Address = intelHexRecordInfo.Address(line),
                                    Data = hexConverter.DataCompressor(line.Substring(9, intelHexRecordInfo.Length(line) * 2))
                                };
            // Each record's bytes get consecutive addresses from its start: a record at 0x0100
            // with 16 bytes covers 0x0100 to 0x010F.
            var hexAddressData = from grp in organizedFile
                                 from elem in grp.Data.Select((byteVal, index) => new
                                 {
                                     Address = grp.Address + index,
                                     Data = byteVal
                                 })
                                 select elem;

            // Read-back lines have a hex address before '=' and hex data after it. A line without
            // '=' makes IndexOf return -1, and Substring then throws.
            var serialAddressData = from serial_line in SerialFlashReader.AsEnumerable(sp).AsParallel()
                                    select new
                                    {
                                        Address = ushort.Parse(serial_line.Substring(0, serial_line.IndexOf('=')), System.Globalization.NumberStyles.HexNumber),
                                        Data = hexConverter.DataCompressor(serial_line.Substring(serial_line.IndexOf('=') + 1))
                                    } into grp
                                    from elem in grp.Data.Select((byteVal, index) => new
                                    {
                                        Address = grp.Address + index,
                                        Data = byteVal,
                                    })
                                    select elem;
            // The queries above are deferred and are evaluated here, when Count enumerates the
            // join.
            int dataErrors = (from hex in hexAddressData
                              join serial in serialAddressData
                              on hex.Address equals serial.Address
                              where hex.Data != serial.Data
                              select serial.Address).Count();


            return (dataErrors == 0);

        }

        /// <summary>
        /// Maps an old numeric suffix to a "2.x" version string by 2 * n − 5: "12" gives "2.19" and
        /// "14" gives "2.23". n must be at least 3, because the uint arithmetic wraps below zero.
        /// </summary>
        public string convertOldFormatToVersion(string extension)
        {
            uint digit = uint.Parse(extension);

            digit = (2 * digit) - 5;
            return String.Format("2.{0}", digit);
        }

        public decimal getHexFileVersionNumber()
        {
            // Matches names ending in 'v<major>_<two-digit minor>.hex', optionally with 'b' or 'B'
            // and two digits before the extension. For 'xtr_v4_05b01.hex' the version is 4.05. 'v'
            // and '.hex' must be lowercase.
            Regex hexFileVersionNumber = new Regex(@".*v(?<version_major>\d+)_(?<version_minor>\d{2})(?:[bB]\d{2})?\.hex$");

            FileInfo fi = new FileInfo(this.hexFileName);
            string name = fi.Name;

            var match = hexFileVersionNumber.Match(name);

            string temp_version;
            if (match.Success)
            {
                temp_version = match.Groups["version_major"].Value + '.' + match.Groups["version_minor"].Value;
            }
            else
            {
                // Inside programReader's detection, this exception sends control to the SST
                // attempt.
                throw new NotSupportedException("This version of the hex file is not supported.");
            }

            // InvariantCulture makes '.' the decimal separator whatever the machine's locale.
            decimal version = decimal.Parse(temp_version, System.Globalization.CultureInfo.InvariantCulture);

            return version;
        }

        /// <summary>
        /// Throws when the version is below 2.29 and returns normally otherwise.
        /// </summary>
        public void checkHexFileVersionRange(decimal version)
        {
            if (version < minimumFlashVersionSupported)
            {
                throw new NotSupportedException(String.Format("Only hex file versions greater than or equal to {0} may be loaded.", minimumFlashVersionSupported));
            }
        }

        /// <summary>
        /// Queries the running firmware's identity and throws if the reply can't be parsed or
        /// reports a version below 2.29. It also throws when the hex file name's version is below
        /// 3.01. It returns true only when the firmware reports exactly 2.29.
        /// </summary>
        private bool checkFirmwareVersion(xtrSerialPort sp)
        {
            TimeSpan timeout = TimeSpan.FromMilliseconds(500);
            // NewLine is left as "\r" after this method returns.
            sp.NewLine = "\r";

            sp.WriteLine("*ADR 1");
            Thread.Sleep(timeout);



            //get the file version from the hex file name
            decimal hex_file_version = getHexFileVersionNumber();

            //get the flash version
            string idn_response = sp.sendSCPICommand("*IDN?");
            // Splits the reply at commas into five named fields. The version must be digits, any
            // one character (the '.' is unescaped) and digits. For example,
            // 'Maker,Model,123,2.29,date' gives version 2.29.
            Regex fwVersionCheck = new Regex(@"(?<manufacturer>.*),\s?(?<model>.*),\s?(?<serial_number>.*),\s?(?<version>\d+.\d+).*,\s?(?<date>.*)");
            var match = fwVersionCheck.Match(idn_response);

            if (!match.Success)
            {
                throw new NotSupportedException(String.Format("Firmware versions before {0} are not supported by the flash updater.", minimumFlashVersionSupported));
            }

            string tempVersion = match.Groups["version"].Value;

            decimal version = decimal.Parse(tempVersion, System.Globalization.CultureInfo.InvariantCulture);


            if (version < minimumFlashVersionSupported)
            {
                throw new NotSupportedException(String.Format("Firmware versions before {0} are not supported by the flash updater.", minimumFlashVersionSupported));
            }

            checkHexFileVersionRange(version);

            if (hex_file_version < minimumHexVersionSupported)
            {
                throw new NotSupportedException(String.Format("hex file version ({0}) is less than the minimum hex file version supported ({1})", hex_file_version, minimumHexVersionSupported));
            }

            return version == 2.29M;



        }
        /// <summary>
        /// Runs the same query as checkFirmwareVersion but returns false instead of throwing when
        /// the reply can't be parsed or the version is below 4.00; programReader treats false as
        /// the NXP case. The hex-name parse and decimal.Parse can still throw, which programReader
        /// answers by trying SST.
        /// </summary>
        bool checkFirmwareVersionForAtmel(xtrSerialPort sp)
        {
            TimeSpan timeout = TimeSpan.FromMilliseconds(500);
            sp.NewLine = "\r";

            sp.WriteLine("*ADR 1");
            Thread.Sleep(timeout);



            //get the file version from the hex file name
            decimal hex_file_version = getHexFileVersionNumber();

            //get the flash version
            string idn_response = sp.sendSCPICommand("*IDN?");
            Regex fwVersionCheck = new Regex(@"(?<manufacturer>.*),\s?(?<model>.*),\s?(?<serial_number>.*),\s?(?<version>\d+.\d+).*,\s?(?<date>.*)");
            var match = fwVersionCheck.Match(idn_response);

            if (!match.Success)
            {
                return false;
            }

            string tempVersion = match.Groups["version"].Value;

            decimal version = decimal.Parse(tempVersion, System.Globalization.CultureInfo.InvariantCulture);


            // Same value as minimumAtmelHexVersionSupported, written here as a literal.
            if (version < 4.00M)
            {
                return false;
            }





            return true;

        }
        /// <summary>
        /// Sends "*ADR 1" three times 100 ms apart, then "DIAG:RESET", and waits another 100 ms
        /// before autoBaudNXP starts.
        /// </summary>
        public void enterIAPModeNXP(xtrSerialPort sp)
        {
            TimeSpan timeout = TimeSpan.FromMilliseconds(100);
            for (int i = 0; i != 3; ++i)
            {
                sp.WriteLine("*ADR 1");
                Thread.Sleep(timeout);
            }
            sp.WriteLine("DIAG:RESET");
            //Delay
            Thread.Sleep(timeout);
        }
        /// <summary>
        /// Same sequence as enterIAPModeNXP, but it waits 3 s after the reset before autoBaudAtmel
        /// sends its probe.
        /// </summary>
        public void enterIAPModeAtmel(xtrSerialPort sp)
        {
            TimeSpan timeout = TimeSpan.FromMilliseconds(100);
            for (int i = 0; i != 3; ++i)
            {
                sp.WriteLine("*ADR 1");
                Thread.Sleep(timeout);
            }
            sp.WriteLine("DIAG:RESET");
            //Delay
            Thread.Sleep(3000);
        }

        /// <summary>
        /// Same sequence and 100 ms wait as enterIAPModeNXP. programReader then reopens the port at
        /// 57600 baud for autoBaudSST.
        /// </summary>
        public void enterIAPModeSST(xtrSerialPort sp)
        {
            TimeSpan timeout = TimeSpan.FromMilliseconds(100);
            for (int i = 0; i != 3; ++i)
            {
                sp.WriteLine("*ADR 1");
                Thread.Sleep(timeout);
            }
            sp.WriteLine("DIAG:RESET");
            //Delay
            Thread.Sleep(timeout);
        }

        /// <summary>
        /// Keeps writing a run of 'U' characters until the device sends any byte back, throws after
        /// 1000 writes, then waits 250 ms. The received bytes are not read here, so they stay in
        /// the input buffer for whatever reads next.
        /// </summary>
        public void autoBaudNXP(xtrSerialPort sp)
        {
            int i = 0;
            while (sp.BytesToRead == 0)
            {
                sp.Write("UUUUUUUUUUUUU");
                ++i;
                if (i == 1000)
                {
                    throw new Exception("Failed to autobaud NXP");
                }
            }
            Thread.Sleep(TimeSpan.FromMilliseconds(250));
        }
        /// <summary>
        /// Sends one 'U', reads one byte and returns true only when that byte is 'U'. Any exception
        /// from Write or Read, such as a read timeout, becomes false.
        /// </summary>
        public bool autoBaudAtmel(xtrSerialPort sp)
        {
            try
            {
                string str;
                byte[] reply = new byte[1];
                sp.Write("U");
                sp.Read(reply, 0, reply.Length);
                str = System.Text.Encoding.UTF8.GetString(reply);
                if (str.Contains("U"))
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {

                return false;
            }

        }
        /// <summary>
        /// Lengths must match before the bytes are compared in order. For example, {0x4F} against
        /// {0x4F, 0x4B} is false.
        /// </summary>
        static private bool byteArrayEqual(Byte[] a, Byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i != a.Length; ++i)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;

        }
        /// <summary>
        /// Writes command, then polls every 1 ms until exactly response.Length bytes are waiting;
        /// after 10000 polls, at least 10 s, it throws SSTBootloaderProtocolException with
        /// errorMessage. If more bytes than expected arrive, the count never equals the target and
        /// the same timeout follows. The bytes read must match response exactly, or the same
        /// exception is thrown.
        /// </summary>
        public void sendCommandGetResponse(xtrSerialPort sp, Byte[] command, Byte[] response, string errorMessage)
        {
            Byte[] buffer = new Byte[response.Length];
            int timeout = 0;


            //Send the command, wait for the response, then compare the 
            //response with what is expected
            sp.Write(command, 0, command.Length);
            while (sp.BytesToRead != response.Length)
            {
                if (timeout == 10000)
                {
                    throw new SSTBootloaderProtocolException(errorMessage);
                }
                ++timeout;
                
                Thread.Sleep(TimeSpan.FromMilliseconds(1));
            }

            sp.Read(buffer, 0, buffer.Length);
            if (!xtrFlashUpdater.byteArrayEqual(buffer, response))
            {
                throw new SSTBootloaderProtocolException(errorMessage);
            }
        }

        /// <summary>
        /// Runs the SST bootloader handshake: the preamble until "OK", then a fixed series of
        /// command/reply pairs checked by sendCommandGetResponse, then a 250 ms pause. Any wrong or
        /// late reply throws SSTBootloaderProtocolException, which programReader catches to retry.
        /// </summary>
        public void autoBaudSST(xtrSerialPort sp)
        {

            Byte[] sendPreamble = { 128, 224, 248, 254 };//<0x80> <0xe0> <0xf8> <0xfe> 
            Byte[] response;


            //Send send preamble with ascii OK response and wait for response.
            Byte[] okResponse = { 0x4f, 0x4b }; //OK

            // The preamble is repeated until exactly two bytes are waiting, for at most 10 s, as
            // sendCommandGetResponse waits.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (sp.BytesToRead != okResponse.Length)
            {
                if (DateTime.Now > deadline)
                {
                    throw new SSTBootloaderProtocolException("Failed to get 'OK' reply");
                }
                // Preambles are written back to back with no delay until the reply count is
                // reached.
                sp.Write(sendPreamble, 0, sendPreamble.Length);

            }

            response = new Byte[okResponse.Length];
            sp.Read(response, 0, okResponse.Length);

            if (response[0] != okResponse[0] || response[1] != okResponse[1])
            {
                throw new SSTBootloaderProtocolException("Failed to get 'OK' reply");
            }

            Byte[] rdyCommand = { 0x42, 0x53, 0x4C }; //BSL
            Byte[] rdyResponse = { 82, 68, 89 }; //RDY
            this.sendCommandGetResponse(sp, rdyCommand, rdyResponse, "Failed to get 'RDY' Response");


            Byte[] unlockCommand = { 0x05, 0x55 };
            Byte[] unlockResponse = { 0x00 };
            this.sendCommandGetResponse(sp, unlockCommand, unlockResponse, "Failed to get U command response");

            Byte[] checkFlash = { 0x60 };
            Byte[] checkFlashR = { 0x11, 0x46 };
            this.sendCommandGetResponse(sp, checkFlash, checkFlashR, "Failed to get 0x11, 0x46 response");


            Byte[] Ccommand = { 0x63 };
            // flashStatus is the same array as Ccommand, so each of the five sends must be echoed
            // back unchanged.
            Byte[] flashStatus = Ccommand;
            for (int i = 0; i != 5; ++i)
                this.sendCommandGetResponse(sp, Ccommand, flashStatus, "Failed to get 'C' response");


            Byte[] erased = { 0x68, 0x68 };
            Byte[] lockState = { 0xc0 };
            // Expects 0xC0, the same single-byte reply that eraseFlashSST checks for each sector.
            this.sendCommandGetResponse(sp, erased, lockState, "Failed to get 0xc0 response");


            Thread.Sleep(TimeSpan.FromMilliseconds(250)); //allow SST to go back to sleep
        }


        /// <summary>
        /// "2.14", "2.19" and "2.21" get the flash remap, while "2.23" and any other version that
        /// parses above 2.14 need nothing. Any other string goes to Decimal.Parse: a version at or
        /// below 2.14, such as "2.10", throws NotSupportedException, and non-numeric text throws
        /// FormatException.
        /// </summary>
        private void adjustFlash(string version, xtrSerialPort sp)
        {
            switch (version)
            {
                case "2.23": //no adjustment needed
                    break;
                case "2.14":
                case "2.19":
                case "2.21":
                    this.adjust_2_19_firmware(sp);
                    break;
                default:
                    {
                        decimal d_version = Decimal.Parse(version, System.Globalization.CultureInfo.InvariantCulture);
                        //can decode the version information
                        if (d_version > Decimal.Parse("2.14", System.Globalization.CultureInfo.InvariantCulture))
                        {
                            break;//no adjustments needed.
                        }
                        throw new NotSupportedException("Firmware can only be ugraded from version 2.19 using this updater.");
                    }

            }


        }
        /// <summary>
        /// Sends the programming password, waits 500 ms, then lets FlashRemapper_219 remap the
        /// flash over the same port.
        /// </summary>
        private void adjust_2_19_firmware(xtrSerialPort sp)
        {
            FlashRemapper_219 remapper = new FlashRemapper_219(sp);
            sp.WriteLine("SYST:PASS \"XTX_PROG\"");
            Thread.Sleep(TimeSpan.FromMilliseconds(500));
            remapper.RemapFlash();
        }

        /// <summary>
        /// Reprograms the flash and closes the serial port on completion.
        /// </summary>
        public void reprogramFlash()
        {
            // A new port object is created on each call and stored in sp, where every later step
            // picks it up.
            try
            {
                sp = new xtrSerialPort(this.comPort, (ushort)this.baudRate);
            }
            catch (IOException e)
            {
                throw new IOException("Could not open the serial port", e);
            }
            //show the status bars
            this.displayStatusBars(Visibility.Visible);
            try
            {
                // Errors from opening the port are rethrown as the serial-port exception types,
                // with the original exception kept as the inner one.
                this.sp.Open();
            }
            //These exceptions are thrown when the port could not be opened,
            //so they are explicitly passing the exception information up.
            catch (UnauthorizedAccessException e)
            {
                throw new SerialPortUnauthorizedAccessException("Access to port is forbidden or port is currently in use", e);
            }
            catch (ArgumentOutOfRangeException e)
            {
                throw new SerialPortArgumentOutOfRangeException("One or more properties for the serial port are invalid", e);
            }
            catch (ArgumentException e)
            {
                throw new SerialPortArgumentException("File type of the serial port is not supported or the name does not begin with \"COM\"", e);
            }
            catch (IOException e)
            {
                throw new SerialPortIOException("Error while attempting to open the serial port", e);
            }


            FileInfo fi;
            try
            {
                // FileInfo only checks the path text. A missing file surfaces later, when
                // programMainFile calls OpenText.
                fi = new FileInfo(this.hexFileName);
            }
            catch (ArgumentNullException e)
            {
                throw new ArgumentNullException("The programming file name is empty", e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new System.Security.SecurityException("Don't have the required permission to open file", e);
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException("File name is empty, contains spaces, or illegal characters", e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new UnauthorizedAccessException("Access to programming file is denied", e);
            }
            catch (PathTooLongException e)
            {
                throw new PathTooLongException("The specified pathname, filename, or both are too long and cannot be supported by the operating system", e);
            }
            catch (NotSupportedException e)
            {
                throw new NotSupportedException("The pathname or file contains a (:) colon character", e);
            }

            // Set to false, so the power-cycle and intermediate-file branch is skipped and the
            // port is just closed and reopened.
            bool intermediateFile = false;



            if (intermediateFile)
            {
                this.promptForPowerCycleOnIntermediate(sp);
                this.programIntermediateFile();
            }
            else
            {
                //no need to adjust the flash, nor use an intermediate file.
                this.sp.Close();
            }

            //Open the serial port again (because it was closed) and program the mainfile.
            try
            {
                this.sp.Open();
            }
            catch (UnauthorizedAccessException e)
            {
                throw new SerialPortUnauthorizedAccessException("Access to port is forbidden or port is currently in use", e);
            }
            catch (ArgumentOutOfRangeException e)
            {
                throw new SerialPortArgumentOutOfRangeException("One or more properties for the serial port are invalid", e);
            }
            catch (ArgumentException e)
            {
                throw new SerialPortArgumentException("File type of the serial port is not supported or the name does not begin with \"COM\"", e);
            }
            catch (IOException e)
            {
                throw new SerialPortIOException("Error while attempting to open the serial port", e);
            }
            // The port is closed below only when programMainFile returns normally. An exception
            // from it leaves the port open and the status bars shown.
            this.programMainFile(fi);

            //close the port to exit the function cleanly.
            try
            {
                this.sp.Close();
            }
            catch (InvalidOperationException e)
            {
                throw new SerialPortInvalidOperationException("Attempting to close an open serial port", e);
            }
        }
        /// <summary>
        /// Port shared by reprogramFlash, programReader and the helpers; each reprogramFlash call
        /// replaces it.
        /// </summary>
        public xtrSerialPort sp { get; set; }
        /// <summary>
        /// Prompts the user to power cycle the XTR's power supply because the intermediate
        /// file could not be programmed if the firmware's version was less than 2.23.
        /// </summary>
        private void promptForPowerCycleOnIntermediate(xtrSerialPort sp)
        {
            // Closes the port before the prompts, blocks on two modal message boxes, waits 2 s,
            // then reopens the port and enters IAP mode again.
            sp.Close();
            MessageBox.Show("Please power off the power supply and leave it off for 30 seconds.", "Power Cycle",
                MessageBoxButton.OK, MessageBoxImage.Information);
            MessageBox.Show("Please power on the power supply and then click the 'OK' button", "Power Cycle",
                MessageBoxButton.OK, MessageBoxImage.Information);

            //Wait for two extra seconds to ensure everything is cleaned up from the startup
            Thread.Sleep(TimeSpan.FromSeconds(2));

            //Open the port again
            try
            {
                sp.Open();
            }
            catch (UnauthorizedAccessException e)
            {
                throw new SerialPortUnauthorizedAccessException("Access to port is forbidden or port is currently in use", e);
            }
            catch (ArgumentOutOfRangeException e)
            {
                throw new SerialPortArgumentOutOfRangeException("One or more properties for the serial port are invalid", e);
            }
            catch (ArgumentException e)
            {
                throw new SerialPortArgumentException("File type of the serial port is not supported or the name does not begin with \"COM\"", e);
            }
            catch (IOException e)
            {
                throw new SerialPortIOException("Error while attempting to open the serial port", e);
            }
            //Enter IAPMode again since the port was reset.
            this.enterIAPMode(sp);
        }
        private void programMainFile(FileInfo fi)
        {
            // The using disposes the reader when programming ends, including when programReader
            // throws.
            using (StreamReader sr = fi.OpenText())
            {
                this.programReader(sr, false);
            }
        }

        /// <summary>
        /// Sends the programming password and then the IAP start command, each followed by 500 ms.
        /// programReader uses this for the intermediate file and then always takes the NXP path.
        /// </summary>
        public void enterIAPMode(xtrSerialPort sp)
        {
            TimeSpan timeout = TimeSpan.FromMilliseconds(500);
            sp.WriteLine("SYST:PASS \"XTX_PROG\"");
            Thread.Sleep(timeout);
            sp.WriteLine("DIAG:IAP:STAR");
            Thread.Sleep(timeout);
        }
        private void programIntermediateFile()
        {
            TimeSpan timeout = TimeSpan.FromSeconds(5); //wait 5 seconds between operations.
            // The transition image is read from embedded resource bytes, not from a file on disk.
            using (MemoryStream ms = new MemoryStream(Resources.transition))
            {
                StreamReader reader = new StreamReader(ms);
                this.programReader(reader, true);
                // Closed so the unit can be power-cycled at the prompts; reprogramFlash reopens
                // the port after this method returns.
                this.sp.Close();

            }
            System.Windows.MessageBox.Show("Please turn off power to the unit and keep power off for at least 30 seconds and then press OK",
                                           "Power Off", MessageBoxButton.OK, MessageBoxImage.Warning);
            System.Windows.MessageBox.Show("Please turn power on and then press OK", "Power On", MessageBoxButton.OK, MessageBoxImage.Warning);

            // Waits a further 5 s after the power-on prompt before returning.
            Thread.Sleep(timeout);
        }
        /// <summary>
        /// Identifies the bootloader, then erases, programs and, for NXP and Atmel, verifies from
        /// the given reader. For the main file, a 4.00+ firmware with a 4.00+ hex goes to Atmel and
        /// a non-Atmel firmware with a hex below 4.00 goes to NXP. A mismatch shows a message, sets
        /// bInvalidFirmware and returns. Any exception while choosing switches to an SST handshake
        /// at 57600 baud.
        /// </summary>
        private void programReader(StreamReader reader, bool run_intermediate)
        {

            //show the status bars
            this.displayStatusBars(Visibility.Visible);


            /*
             * Start update to automagically identify flash type.
             */
            this.bInvalidFirmware = false;
            int retries;
            // NXP is the default, and the intermediate-file branch relies on it.
            bool NXP = true;
            bool Atmel = false;

            infoText = "Attempting to connect.  This may take up to a minute.";
            if (!run_intermediate)
            {
                // A pass that ends in the inner catch adds one to retries there and another in the
                // for header. After two failed passes retries is 4, the loop stops and the throw
                // below fires.
                for (retries = 0; retries != 4; ++retries)
                {
                    try
                     {
                        // The flags are set to Atmel before the checks; if a check throws, the
                        // catch path overwrites them for SST.
                        Atmel = true;
                        NXP = false;
                        if (checkFirmwareVersionForAtmel(this.sp))
                        {
                            decimal hex_version = this.getHexFileVersionNumber();
                            if (hex_version >= minimumAtmelHexVersionSupported)
                            {
                                this.enterIAPModeAtmel(this.sp);
                                this.autoBaudAtmel(this.sp);
                                Atmel = true;
                                NXP = false;
                            }
                            else
                            {
                                MessageBox.Show("Wrong firware file selected. Please choose correct firmware file",
                                    "Error Window");
                                this.bInvalidFirmware = true;
                                // Returns with the status bars still visible and nothing erased.
                                return;
                            }
                        }
                        else
                        {
                            decimal hex_version = this.getHexFileVersionNumber();
                            if (hex_version < minimumAtmelHexVersionSupported)
                            {
                                this.enterIAPModeNXP(this.sp);
                                this.autoBaudNXP(this.sp);
                                Atmel = false;
                                NXP = true;
                            }
                            else
                            {
                                MessageBox.Show("Wrong firware file selected. Please choose correct firmware file",
                                    "Error Window");
                                this.bInvalidFirmware = true;
                                return;
                            }
                        }
                    }
                    catch
                    {//in case the firmware is the sst version, try it
                        //wait 5 seconds
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                        //enter and autobaud
                        try
                        {
                            NXP = false;
                            Atmel = false;
                            // enterIAPModeSST still talks at the configured baud rate; only
                            // afterwards is the port reopened at 57600 for the SST handshake.
                            this.enterIAPModeSST(this.sp);
                            this.sp.Close();
                            this.sp.BaudRate = 57600;
                            this.sp.Open();
                            this.autoBaudSST(this.sp);
                            // A successful SST handshake leaves both flags false, which selects
                            // the SST branch below.
                            break;
                        }
                        catch
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(5));
                            ++retries;
                            this.sp.Close();
                            // Restores the configured baud rate so the next pass can query the
                            // firmware again.
                            this.sp.BaudRate = this.baudRate;
                            this.sp.Open();
                        }
                        continue;

                    }
                    break;
                }
                if (retries == 4)
                {
                    throw new Exception("Failed to enter the bootloader");
                }
            }
            else
            {
                // The intermediate image always takes the NXP erase, program and verify path after
                // the password-based IAP start.
                this.enterIAPMode(this.sp);
                NXP = true;
            }
            // Clears the connecting message once a bootloader is ready.
            infoText = string.Empty;

            if (NXP)
            {
                // The erase pass reads the reader to its end; programFlashNXP and verifyFlash each
                // rewind it first.
                this.eraseFlashNXP(reader, this.sp);

                this.programFlashNXP(reader, this.sp);
                // NewLineForWrite is on only while verifyFlash reads the flash back, and it is
                // switched off before the result is checked.
                sp.NewLineForWrite = true;
                bool verified = verifyFlash(reader, sp);
                sp.NewLineForWrite = false;
                if (!verified)
                {
                    throw new Exception("Flash verification failed");
                }

            }
            else if (!NXP)
            {
                if (Atmel)
                {
                    // Atmel order is one whole-flash erase, the repacked records, the read-back
                    // check, and the start record only after verification passes.
                    eraseFlashAtmel(reader, sp);
                    programFlashAtmel(reader, sp);
                    if (!verifyFlash(reader, sp))
                    {
                        throw new Exception("Flash verification failed");
                    }
                    startAtmelApplication(reader, sp);
                }
                else
                {
                    SSTFlash sst = new SSTFlash();
                    // SSTFlash parses the whole file up front; erase and program both work on the
                    // sectors it reports as modified.
                    sst.processHexFile(reader);

                    this.eraseFlashSST(sst, this.sp);
                    this.programFlashSST(sst, this.sp);
                    sp.NewLineForWrite = true;
                    sp.NewLineForWrite = false;
                }

            }

            //hide the status bars
            this.displayStatusBars(Visibility.Hidden);
        }
        /// <summary>
        /// Sends a fixed record, waits 50 ms and returns true when whatever has arrived contains
        /// the text "58".
        /// </summary>
        bool CheckForAtmel()
        {
            sp.Write(":020000050000F9");
            Thread.Sleep(TimeSpan.FromMilliseconds(50.0));
            string temp = sp.ReadExisting();
            if (temp.Contains("58"))
                return true;
            return false;
        }
        /// <summary>
        /// Erases and then programs without verifyFlash. The erase pass reads from the reader's
        /// current position, and programFlashNXP rewinds before its own pass.
        /// </summary>
        private void reprogramNXP(StreamReader reader, xtrSerialPort sp)
        {

            this.eraseFlashNXP(reader, sp);

            this.programFlashNXP(reader, sp);
        }
        private void reprogramSST(StreamReader reader, xtrSerialPort sp)
        {
        }

    }
}

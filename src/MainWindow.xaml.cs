/*
 * A window that programs flash over a serial port: it builds one xtrFlashUpdater from the combo
 * box selections and makes it the binding source. Clicking program copies the current port and
 * baud rate into the updater, marks it busy and runs reprogramFlash on a background worker.
 * Failures caught on the worker are shown there and flagged in Errors, so the completion handler
 * reports results only for runs without that flag. Completion then clears the flag and marks the
 * updater idle. Browsing picks the hex file the updater will use.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Microsoft.Win32;


using System.IO;
using System.IO.Ports;


namespace xtr_flash_updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        xtrFlashUpdater _FlashUpdater;
        BackgroundWorker _SerialPortProgrammer;

        public MainWindow()
        {
            InitializeComponent();

            // Controls exist only after InitializeComponent, so the initial port and baud rate are
            // read here, and the hex file name starts empty.
            _FlashUpdater = new xtrFlashUpdater(string.Empty, GetBaudRate(), GetPortName());

            this.DataContext = _FlashUpdater;

            Errors = false;
        }

        public string GetPortName()
        {
            // An empty list yields an empty string, while a list with items but no selection
            // yields null from the cast.
            if (comPortComboBox.Items.IsEmpty)
            {
                return string.Empty;
            }
            return (string)comPortComboBox.SelectedItem;
        }

        public UInt16 GetBaudRate()
        {
            // The text must parse to a value from 0 to 65535, otherwise Convert throws.
            return Convert.ToUInt16(baudRateComboBox.Text);
        }

        void ProgramFlashButtonClick(object sender, RoutedEventArgs e)
        {
            // This is set back to true only in the completion handler.
            _FlashUpdater.Idle = false;
            _FlashUpdater.comPort = GetPortName();
            _FlashUpdater.baudRate = GetBaudRate();

            _SerialPortProgrammer = new BackgroundWorker();

            _SerialPortProgrammer.DoWork += new DoWorkEventHandler
            (
                delegate(object s, DoWorkEventArgs args)
                {
                    try
                    {
                        // This runs off the UI thread, and catching here keeps args.Error null for
                        // these failures.
                        _FlashUpdater.reprogramFlash();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Programming error", MessageBoxButton.OK, MessageBoxImage.Error);
                        if (_FlashUpdater.sp.IsOpen)
                        {
                            _FlashUpdater.sp.Close();
                        }

                        // Tells the completion handler that this failure was already reported.
                        Errors = true;
                    }
                }
            );
            _SerialPortProgrammer.RunWorkerCompleted += new RunWorkerCompletedEventHandler
             (
                 delegate(object s, RunWorkerCompletedEventArgs args)
                 {
                     if (Errors == false)
                     {
                         // This is non-null only if the catch block itself throws.
                         if (args.Error != null)
                         {
                             MessageBox.Show(args.Error.Message, "Programming Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                         }
                         else
                         {
                             // Success is announced only when the updater did not flag the
                             // firmware as invalid.
                             if (_FlashUpdater.bInvalidFirmware == false)
                             {
                                 
                                 MessageBox.Show("Programming complete.  Please cycle power on the unit.", "Update Complete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);

                             }

                         }
                     }

                     // Cleared after every run so the next click starts unflagged.
                     Errors = false;
                     _FlashUpdater.Idle = true;

                 }

             );

            _SerialPortProgrammer.RunWorkerAsync();
        }

        void BrowseButtonClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = ".hex"; // Default file extension
            dlg.Filter = "Intel HEX Format File (.hex)|*.hex"; // Filter files by extension
            // The current file's folder is used as the starting location of the dialog.
            if (File.Exists(_FlashUpdater.hexFileName))
            {
                dlg.InitialDirectory = Path.GetDirectoryName(_FlashUpdater.hexFileName); // Set the intial directory to whatever is currently selected
            }

            // Show open file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                // Open document
                _FlashUpdater.hexFileName = dlg.FileName;
            }
        }

        bool Errors { get; set; }
    }
}

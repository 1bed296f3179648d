using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace xtr_flash_updater.Tests
{
    /// <summary>
    /// Stands in for the power supply: xtrSerialPort opens the slave side of a pseudo-terminal by
    /// its /dev/pts name, and a thread answers each command on the master side.
    /// </summary>
    sealed class PseudoTerminal : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        static extern int openpty(out int master, out int slave, StringBuilder name, IntPtr termios, IntPtr winsize);

        [DllImport("libc")]
        static extern int close(int fd);

        readonly int slave;
        readonly FileStream master;

        /// <summary>
        /// answer gets each command without its line end and returns the reply to send, or null.
        /// </summary>
        public PseudoTerminal(Func<string, string> answer)
        {
            StringBuilder name = new StringBuilder(256);
            if (openpty(out int master_fd, out slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new IOException("openpty failed: " + Marshal.GetLastWin32Error());
            }
            Name = name.ToString();
            master = new FileStream(new SafeFileHandle((IntPtr)master_fd, true), FileAccess.ReadWrite, 1);
            Thread responder = new Thread(() => Respond(answer)) { IsBackground = true };
            responder.Start();
        }

        public string Name { get; private set; }

        void Respond(Func<string, string> answer)
        {
            byte[] buffer = new byte[4096];
            string pending = string.Empty;
            try
            {
                int count;
                while ((count = master.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending += Encoding.ASCII.GetString(buffer, 0, count);
                    string command;
                    while ((command = TakeCommand(ref pending)) != null)
                    {
                        string reply = answer(command);
                        if (reply != null)
                        {
                            byte[] bytes = Encoding.ASCII.GetBytes(reply);
                            master.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
            }
            catch (IOException)
            {
                // The slave side was closed.
            }
        }

        /// <summary>
        /// SCPI commands end in CR, as on the unit; an Intel hex record may come without one, and
        /// ends after the length its byte count gives.
        /// </summary>
        static string TakeCommand(ref string pending)
        {
            pending = pending.TrimStart('\r');
            int end = pending.IndexOf('\r');
            if (pending.StartsWith(":") && pending.Length >= 3)
            {
                end = 11 + 2 * int.Parse(pending.Substring(1, 2), NumberStyles.HexNumber);
            }
            if (end < 0 || end > pending.Length)
            {
                return null;
            }
            string command = pending.Substring(0, end);
            pending = pending.Substring(end);
            return command;
        }

        public void Dispose()
        {
            close(slave);
            master.Dispose();
        }
    }
}

// Stand-in for the CNC machine at the other end of the USB cable: a pseudo-terminal laid out in a
// SPUP_ROOT folder as a USB serial device, read by SerialPortUtility.SerialPortUtilityPro.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CncDevice
{
    /// <summary>
    /// One device: a pseudo-terminal whose slave is `root/dev/ttyCNC&lt;serial&gt;`, listed under
    /// `root/sys` as a USB device with <see cref="VendorId"/>, <see cref="ProductId"/> and its serial.
    /// Layout, relative symlinks as in Linux sysfs:
    /// `sys/devices/cnc/NAME/{idVendor,idProduct,serial}`, `sys/devices/cnc/NAME/1-1:1.0/tty/NAME/device`
    /// -&gt; `../..`, `sys/class/tty/NAME` -&gt; `../../devices/cnc/NAME/1-1:1.0/tty/NAME`,
    /// `dev/NAME` -&gt; the pty slave (`/dev/pts/N`).
    /// </summary>
    public sealed class Device : IDisposable
    {
        /// <summary>
        /// SPUPDeviceSelector's AutoConnectSerial.
        /// </summary>
        public const string DefaultSerial = "DORTAREX-CNC";
        public const string VendorId = "1209";
        public const string ProductId = "0001";

        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 1;
        private const int EINTR = 4;
        private const int EAGAIN = 11;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern int ptsname_r(int fd, byte[] buf, UIntPtr buflen);
        [DllImport("libc", SetLastError = true)]
        private static extern int open([MarshalAs(UnmanagedType.LPStr)] string path, int flags);
        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);
        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, UIntPtr nfds, int timeout);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buf, UIntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buf, UIntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        private readonly int master;
        private readonly int slave;
        private readonly bool ownsRoot;
        private readonly Thread reader;
        private readonly object writeLock = new object();
        private volatile bool stopping;

        public string Root { get; }
        public string Serial { get; }
        /// <summary>
        /// The tty name, `ttyCNC&lt;serial&gt;`.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// `root/dev/NAME`, the port the program opens.
        /// </summary>
        public string PortPath { get; }
        /// <summary>
        /// The pty slave, `/dev/pts/N`.
        /// </summary>
        public string SlavePath { get; }
        /// <summary>
        /// Lines the program sent, CR and LF removed; completed on Dispose.
        /// </summary>
        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();

        private Device(string root, bool ownsRoot, string serial)
        {
            Root = Path.GetFullPath(root);
            this.ownsRoot = ownsRoot;
            Serial = serial;
            Name = "ttyCNC" + serial;
            PortPath = Path.Combine(Root, "dev", Name);

            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw new IOException("pseudo-terminal: errno " + Marshal.GetLastPInvokeError());
            }
            byte[] name = new byte[256];
            if (ptsname_r(master, name, (UIntPtr)name.Length) != 0)
            {
                throw new IOException("ptsname: errno " + Marshal.GetLastPInvokeError());
            }
            SlavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            // Raw mode: no echo, no CR/LF translation. The termios struct is used as an opaque
            // buffer big enough on every architecture.
            byte[] termios = new byte[256];
            if (tcgetattr(master, termios) != 0)
            {
                throw new IOException("tcgetattr: errno " + Marshal.GetLastPInvokeError());
            }
            cfmakeraw(termios);
            tcsetattr(master, 0, termios);
            // Holding the slave open keeps the master readable across the program's close and
            // reopen, instead of failing with EIO while no one has the slave open.
            slave = open(SlavePath, O_RDWR | O_NOCTTY);

            CreateEntry();
            reader = new Thread(ReadLoop) { IsBackground = true, Name = "CncDevice " + Name };
            reader.Start();
        }

        /// <summary>
        /// Makes the pseudo-terminal and adds its entry to root; a null root is a new temp folder.
        /// </summary>
        public static Device Start(string root = null, string serial = DefaultSerial)
        {
            bool ownsRoot = root == null;
            if (ownsRoot)
            {
                root = Directory.CreateTempSubdirectory("spup-root-").FullName;
            }
            return new Device(root, ownsRoot, serial ?? DefaultSerial);
        }

        private string UsbDir => Path.Combine(Root, "sys", "devices", "cnc", Name);
        private string ClassLink => Path.Combine(Root, "sys", "class", "tty", Name);

        private void CreateEntry()
        {
            string ttyDir = Path.Combine(UsbDir, "1-1:1.0", "tty", Name);
            Directory.CreateDirectory(ttyDir);
            File.WriteAllText(Path.Combine(UsbDir, "idVendor"), VendorId + "\n");
            File.WriteAllText(Path.Combine(UsbDir, "idProduct"), ProductId + "\n");
            File.WriteAllText(Path.Combine(UsbDir, "serial"), Serial + "\n");
            File.CreateSymbolicLink(Path.Combine(ttyDir, "device"), "../..");
            Directory.CreateDirectory(Path.GetDirectoryName(ClassLink));
            File.CreateSymbolicLink(ClassLink, "../../devices/cnc/" + Name + "/1-1:1.0/tty/" + Name);
            Directory.CreateDirectory(Path.GetDirectoryName(PortPath));
            File.CreateSymbolicLink(PortPath, SlavePath);
        }

        private void RemoveEntry()
        {
            File.Delete(PortPath);
            File.Delete(ClassLink);
            if (Directory.Exists(UsbDir))
            {
                Directory.Delete(UsbDir, true);
            }
            // A temp root made by Start goes too, once no other device is left in it.
            string classDir = Path.GetDirectoryName(ClassLink);
            if (ownsRoot && Directory.GetFileSystemEntries(classDir).Length == 0)
            {
                Directory.Delete(Root, true);
            }
        }

        /// <summary>
        /// Sends one line to the program, CRLF-ended.
        /// </summary>
        public void Send(string line)
        {
            byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
            lock (writeLock)
            {
                int done = 0;
                while (done < data.Length)
                {
                    byte[] rest = done == 0 ? data : data[done..];
                    long n = (long)write(master, rest, (UIntPtr)rest.Length);
                    if (n < 0)
                    {
                        int errno = Marshal.GetLastPInvokeError();
                        if (errno == EINTR || errno == EAGAIN)
                        {
                            continue;
                        }
                        throw new IOException("write: errno " + errno);
                    }
                    done += (int)n;
                }
            }
        }

        private void ReadLoop()
        {
            byte[] buf = new byte[4096];
            MemoryStream line = new MemoryStream();
            while (!stopping)
            {
                PollFd fd = new PollFd { fd = master, events = POLLIN };
                // A short timeout lets Dispose stop the loop before the master is closed.
                if (poll(ref fd, (UIntPtr)1, 100) <= 0 || (fd.revents & POLLIN) == 0)
                {
                    if (fd.revents != 0)
                    {
                        Thread.Sleep(100);
                    }
                    continue;
                }
                long n = (long)read(master, buf, (UIntPtr)buf.Length);
                if (n <= 0)
                {
                    continue;
                }
                for (int i = 0; i < n; i++)
                {
                    if (buf[i] == (byte)'\n')
                    {
                        Received.Add(Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length));
                        line.SetLength(0);
                    }
                    else if (buf[i] != (byte)'\r')
                    {
                        line.WriteByte(buf[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the entry and closes the pseudo-terminal, which the program sees as the device
        /// gone.
        /// </summary>
        public void Dispose()
        {
            if (stopping)
            {
                return;
            }
            stopping = true;
            reader.Join();
            RemoveEntry();
            if (slave >= 0)
            {
                close(slave);
            }
            close(master);
            Received.CompleteAdding();
        }
    }
}

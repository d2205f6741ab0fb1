// Stands in for the serial-port asset's SerialPortUtilityPro component: USB serial devices listed
// from sysfs and opened with System.IO.Ports.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;

namespace SerialPortUtility
{
    /// <summary>
    /// One serial port. Received lines and port events are raised on the main thread, in Update.
    /// </summary>
    public class SerialPortUtilityPro : MonoBehaviour
    {
        public enum OpenSystem
        {
            USB
        }

        public enum MethodSystem
        {
            LineFeedDataToString
        }

        /// <summary>
        /// A USB serial device: vendor and product ids as sysfs gives them (hex, e.g. "1209"), its
        /// serial number (empty when it has none) and its port path.
        /// </summary>
        public class DeviceInfo
        {
            public string Vendor;
            public string Product;
            public string SerialNumber;
            public string PortName;
        }

        /// <summary>
        /// The port opens itself in Start when set.
        /// </summary>
        public bool IsAutoOpen = true;
        public OpenSystem OpenMethod = OpenSystem.USB;
        public int BaudRate = 9600;
        public MethodSystem ReadProtocol = MethodSystem.LineFeedDataToString;
        /// <summary>
        /// Drops NUL characters from received lines.
        /// </summary>
        public bool RecvDiscardNull;
        public string VendorID;
        public string ProductID;
        public string SerialNumber;
        /// <summary>
        /// Port path of the device last opened.
        /// </summary>
        public string DeviceName;

        /// <summary>
        /// One string per received line, without CR and LF.
        /// </summary>
        public UnityEvent<object> ReadCompleteEventObject = new UnityEvent<object>();
        /// <summary>
        /// The port and "OPENED", "CLOSED", "OPEN_ERROR" or "DISCONNECT_ERROR".
        /// </summary>
        public UnityEvent<SerialPortUtilityPro, string> SystemEventObject = new UnityEvent<SerialPortUtilityPro, string>();

        /// <summary>
        /// An open port with its reader thread. Failed is set when reading or writing stops working.
        /// </summary>
        private sealed class Connection
        {
            public SerialPort Port;
            public Thread Reader;
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
            public volatile bool Failed;
            public volatile bool Closing;
            public bool FailureRaised;
        }

        private Connection connection;
        private bool debugConsoleMonitorView;

        /// <summary>
        /// Logs every received and sent line when set.
        /// </summary>
        public void SetDebugConsoleMonitorView(bool view)
        {
            debugConsoleMonitorView = view;
        }

        /// <summary>
        /// Lists USB serial devices: each `root/sys/class/tty/NAME/device` followed, through
        /// symlinks taken relative to root, up to the folder holding idVendor and idProduct. The port
        /// is `root/dev/NAME`; root is the environment variable SPUP_ROOT, "/" when unset.
        /// </summary>
        public static DeviceInfo[] GetConnectedDeviceList(OpenSystem openSystem)
        {
            string root = Environment.GetEnvironmentVariable("SPUP_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = "/";
            }
            string classDir = Path.Combine(root, "sys", "class", "tty");
            List<DeviceInfo> devices = new List<DeviceInfo>();
            if (!Directory.Exists(classDir))
            {
                return devices.ToArray();
            }

            List<string> names = new List<string>();
            foreach (string entry in Directory.EnumerateFileSystemEntries(classDir))
            {
                names.Add(Path.GetFileName(entry));
            }
            names.Sort(StringComparer.Ordinal);

            foreach (string name in names)
            {
                List<string> parts = Resolve(root, "sys/class/tty/" + name + "/device");
                if (parts == null)
                {
                    continue;
                }
                string portName = Path.Combine(root, "dev", name);
                // A device gone without removing its sysfs entry has no port left.
                if (!File.Exists(portName))
                {
                    continue;
                }
                for (int n = parts.Count; n > 0; n--)
                {
                    string dir = Join(root, parts.GetRange(0, n));
                    string vendor = ReadAttribute(dir, "idVendor");
                    string product = ReadAttribute(dir, "idProduct");
                    if (vendor != null && product != null)
                    {
                        devices.Add(new DeviceInfo
                        {
                            Vendor = vendor,
                            Product = product,
                            SerialNumber = ReadAttribute(dir, "serial") ?? string.Empty,
                            PortName = portName
                        });
                        break;
                    }
                }
            }
            return devices.ToArray();
        }

        /// <summary>
        /// Resolves a path given from root as if root were "/": returns its components, or null when
        /// a part is missing or links loop. Absolute link targets start again at root.
        /// </summary>
        private static List<string> Resolve(string root, string path)
        {
            List<string> done = new List<string>();
            List<string> todo = new List<string>(path.Split('/', StringSplitOptions.RemoveEmptyEntries));
            int links = 0;
            while (todo.Count > 0)
            {
                string part = todo[0];
                todo.RemoveAt(0);
                if (part == ".")
                {
                    continue;
                }
                if (part == "..")
                {
                    if (done.Count > 0)
                    {
                        done.RemoveAt(done.Count - 1);
                    }
                    continue;
                }
                done.Add(part);
                FileInfo info = new FileInfo(Join(root, done));
                if (!info.Exists && !Directory.Exists(info.FullName))
                {
                    return null;
                }
                string target = info.LinkTarget;
                if (target == null)
                {
                    continue;
                }
                if (++links > 40)
                {
                    return null;
                }
                done.RemoveAt(done.Count - 1);
                if (target.StartsWith("/", StringComparison.Ordinal))
                {
                    done.Clear();
                }
                todo.InsertRange(0, target.Split('/', StringSplitOptions.RemoveEmptyEntries));
            }
            return done;
        }

        private static string Join(string root, List<string> parts)
        {
            return root.TrimEnd('/') + "/" + string.Join("/", parts);
        }

        private static string ReadAttribute(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        /// <summary>
        /// Opens the listed device matching VendorID, ProductID and SerialNumber at BaudRate; raises
        /// "OPENED", or "OPEN_ERROR" when there is none or it cannot be opened.
        /// </summary>
        public void Open()
        {
            if (IsOpened())
            {
                return;
            }
            Close();

            DeviceInfo device = Array.Find(GetConnectedDeviceList(OpenMethod), d =>
                string.Equals(d.Vendor, VendorID, StringComparison.OrdinalIgnoreCase)
                && string.Equals(d.Product, ProductID, StringComparison.OrdinalIgnoreCase)
                && d.SerialNumber == (SerialNumber ?? string.Empty));
            if (device == null)
            {
                Debug.LogWarning($"SerialPortUtilityPro: no device {VendorID}:{ProductID} serial '{SerialNumber}'.");
                SystemEventObject.Invoke(this, "OPEN_ERROR");
                return;
            }

            SerialPort port = new SerialPort(device.PortName, BaudRate);
            port.NewLine = "\n";
            try
            {
                port.Open();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException || ex is InvalidOperationException)
            {
                Debug.LogWarning($"SerialPortUtilityPro: cannot open {device.PortName}: {ex.Message}");
                port.Dispose();
                SystemEventObject.Invoke(this, "OPEN_ERROR");
                return;
            }

            Connection c = new Connection { Port = port };
            c.Reader = new Thread(() => ReadLoop(c)) { IsBackground = true, Name = "SerialPortUtilityPro " + device.PortName };
            connection = c;
            DeviceName = device.PortName;
            c.Reader.Start();
            SystemEventObject.Invoke(this, "OPENED");
        }

        private void ReadLoop(Connection c)
        {
            try
            {
                while (true)
                {
                    string line = c.Port.ReadLine().TrimEnd('\r');
                    if (RecvDiscardNull)
                    {
                        line = line.Replace("\0", string.Empty);
                    }
                    c.Lines.Enqueue(line);
                }
            }
            catch (Exception)
            {
                if (!c.Closing)
                {
                    c.Failed = true;
                }
            }
        }

        /// <summary>
        /// Closes the port and raises "CLOSED", also after a disconnect error; does nothing when no
        /// port is open.
        /// </summary>
        public void Close()
        {
            Connection c = connection;
            if (c == null)
            {
                return;
            }
            connection = null;
            c.Closing = true;
            try
            {
                c.Port.Close();
            }
            catch (IOException)
            {
            }
            c.Reader.Join(1000);
            SystemEventObject.Invoke(this, "CLOSED");
        }

        /// <summary>
        /// True while a port is open and has not failed.
        /// </summary>
        public bool IsOpened()
        {
            Connection c = connection;
            return c != null && !c.Failed;
        }

        /// <summary>
        /// Writes text followed by CR LF. A failed write counts as a disconnect.
        /// </summary>
        public void WriteCRLF(string text)
        {
            Connection c = connection;
            if (c == null || c.Failed)
            {
                return;
            }
            if (debugConsoleMonitorView)
            {
                Debug.Log($"SerialPortUtilityPro send: {text}");
            }
            try
            {
                c.Port.Write(text + "\r\n");
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is TimeoutException)
            {
                c.Failed = true;
            }
        }

        private void Start()
        {
            if (IsAutoOpen)
            {
                Open();
            }
        }

        /// <summary>
        /// Hands on the received lines, then raises "DISCONNECT_ERROR" once if the port failed.
        /// </summary>
        private void Update()
        {
            Connection c = connection;
            if (c == null)
            {
                return;
            }
            // Read before draining: lines queued ahead of a failure are handed on first.
            bool failed = c.Failed;
            while (connection == c && c.Lines.TryDequeue(out string line))
            {
                if (debugConsoleMonitorView)
                {
                    Debug.Log($"SerialPortUtilityPro received: {line}");
                }
                ReadCompleteEventObject.Invoke(line);
            }
            if (failed && connection == c && !c.FailureRaised)
            {
                c.FailureRaised = true;
                SystemEventObject.Invoke(this, "DISCONNECT_ERROR");
            }
        }

        private void OnDestroy()
        {
            Close();
        }
    }
}

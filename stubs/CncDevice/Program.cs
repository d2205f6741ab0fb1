// Stand-in for the CNC machine at the other end of the USB cable: the console front of Device.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CncDevice
{
    /// <summary>
    /// `CncDevice [--root DIR] [--serial X]`: prints `SPUP_ROOT=DIR` first, then sends each line of
    /// standard input to the program and prints each line the program sends. Ends on end of input,
    /// SIGTERM or Ctrl-C, removing its entry.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = null;
            string serial = Device.DefaultSerial;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length)
                {
                    root = args[++i];
                }
                else if (args[i] == "--serial" && i + 1 < args.Length)
                {
                    serial = args[++i];
                }
                else
                {
                    Console.Error.WriteLine("usage: CncDevice [--root DIR] [--serial X]");
                    return 2;
                }
            }

            using ManualResetEventSlim quit = new ManualResetEventSlim();
            using PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
            using PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
            void Stop(PosixSignalContext context)
            {
                context.Cancel = true;
                quit.Set();
            }

            using Device device = Device.Start(root, serial);
            Console.WriteLine("SPUP_ROOT=" + device.Root);

            Thread printer = new Thread(() =>
            {
                foreach (string line in device.Received.GetConsumingEnumerable())
                {
                    Console.WriteLine(line);
                }
            });
            printer.Start();
            Thread input = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    device.Send(line);
                }
                quit.Set();
            }) { IsBackground = true };
            input.Start();

            quit.Wait();
            device.Dispose();
            printer.Join();
            return 0;
        }
    }
}

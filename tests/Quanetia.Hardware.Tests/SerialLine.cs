/*
 * Builds a serial line for one test from a temporary folder and a socat pty pair linked into it,
 * optionally with the device program attached to one end, and Dispose tears it all down. The
 * constructor returns once the pty links exist, or after about five seconds without them, and once
 * the device, if one was started, has printed its first line. A test can therefore open HostEnd at
 * once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Quanetia.Hardware.Tests
{
    /// <summary>
    /// A serial line for one test: a socat pty pair, with stubs/HandyCAN3Device started on the
    /// device end when options are given ("{dir}" in them stands for the line's own folder). The
    /// process must run with stubs/ptyserial preloaded.
    /// </summary>
    public sealed class SerialLine : IDisposable
    {
        private readonly Process socat;
        private readonly Process device;

        public string Folder { get; private set; }
        public string HostEnd { get; private set; }
        public string DeviceEnd { get; private set; }

        public SerialLine(string deviceOptions)
        {
            Folder = Path.Combine(Path.GetTempPath(), "hc3line-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            HostEnd = Path.Combine(Folder, "host");
            DeviceEnd = Path.Combine(Folder, "device");
            socat = Start("socat", "pty,raw,echo=0,link=" + HostEnd + " pty,raw,echo=0,link=" + DeviceEnd);
            // Polls up to 100 times, 50 ms apart, for both links, about 5 s in all, and carries on
            // even if they never appear.
            for (int i = 0; i < 100 && !(File.Exists(HostEnd) && File.Exists(DeviceEnd)); i++)
            {
                Thread.Sleep(50);
            }
            if (deviceOptions != null)
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HandyCAN3Device.exe");
                device = Start("mono", "\"" + exe + "\" --port " + DeviceEnd + " " + deviceOptions.Replace("{dir}", Folder));
                // Blocks until the device prints a line, so the caller does not use the port
                // before the device has started up.
                device.StandardOutput.ReadLine();
            }
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        private static Process Start(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.UseShellExecute = false;
            // Output is redirected so the device's first line can be read; socat's output is
            // redirected as well but never read.
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        public void Dispose()
        {
            // The device is killed first and socat second, so the pty pair outlives the program on
            // its far end; the folder, with any files the device wrote, is deleted last.
            foreach (Process p in new Process[] { device, socat })
            {
                if (p != null && !p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit();
                }
            }
            Directory.Delete(Folder, true);
        }
    }
}

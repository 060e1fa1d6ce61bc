// Stand-in for the UsbHid library and the USB HID-to-UART bridges behind it, which this machine
// cannot have. A bus in memory holds the plugged-in bridges; each bridge is a loopback that sends
// every output report back as an input report. Only what src/ calls, plus StandInBus to plug
// bridges in and out.
using System;
using System.Collections.Generic;
using System.Linq;
using UsbHid.USB.Classes;
using UsbHid.USB.Classes.Messaging;

namespace UsbHid
{
    /// <summary>The stand-in bus: plug bridges in and out, read the feature report a bridge got.</summary>
    public static class StandInBus
    {
        internal class Bridge
        {
            public string Path;
            public uint Vid, Pid;
            public int ReportLength;
            public bool Plugged = true;
            public byte[] Feature;
            public readonly List<UsbHidDevice> Opened = new List<UsbHidDevice>();
        }

        internal static readonly object Lock = new object();
        static readonly List<Bridge> bridges = new List<Bridge>();

        public static void Plug(string path, uint vid, uint pid, int reportLength = 64)
        {
            lock (Lock) bridges.Add(new Bridge { Path = path, Vid = vid, Pid = pid, ReportLength = reportLength });
        }

        /// <summary>Raises OnDisConnected on every device opened on the bridge.</summary>
        public static void Unplug(string path)
        {
            UsbHidDevice[] opened;
            lock (Lock)
            {
                var bridge = bridges.FirstOrDefault(b => b.Path == path);
                if (bridge == null) return;
                bridges.Remove(bridge);
                bridge.Plugged = false;
                opened = bridge.Opened.ToArray();
            }
            foreach (var device in opened) device.Unplugged();
        }

        /// <summary>The last feature report (the baud-rate setting) the bridge got, or null.</summary>
        public static byte[] LastFeature(string path)
        {
            lock (Lock) return bridges.FirstOrDefault(b => b.Path == path)?.Feature;
        }

        internal static List<Bridge> Find(Func<Bridge, bool> match)
        {
            lock (Lock) return bridges.Where(match).ToList();
        }
    }

    public class UsbHidDevice : IDisposable
    {
        readonly StandInBus.Bridge bridge;
        bool open, configured;

        public event Action<UsbHidDevice> OnConnected;
        public event Action<UsbHidDevice> OnDisConnected;
        public event Action<byte[]> DataReceived;

        public UsbHidDevice(string devicePath, bool open)
        {
            DevicePath = devicePath;
            bridge = StandInBus.Find(b => b.Path == devicePath).FirstOrDefault();
            if (!open || bridge == null) return;
            lock (StandInBus.Lock) bridge.Opened.Add(this);
            this.open = true;
        }

        public string DevicePath { get; }
        public int InputReportByteLength => bridge?.ReportLength ?? 0;
        public bool IsDeviceConnected => open && bridge.Plugged;

        /// <summary>The first feature report configures the bridge and raises OnConnected.</summary>
        public bool SetFeature(byte[] data)
        {
            if (!IsDeviceConnected) return false;
            bridge.Feature = (byte[])data.Clone();
            if (!configured)
            {
                configured = true;
                OnConnected?.Invoke(this);
            }
            return true;
        }

        /// <summary>Loopback: the report comes back as an input report of the same layout.</summary>
        public bool SendMessage(CommandMessage message)
        {
            if (!IsDeviceConnected) return false;
            var report = new byte[InputReportByteLength];
            Array.Copy(message.Report, report, Math.Min(report.Length, message.Report.Length));
            DataReceived?.Invoke(report);
            return true;
        }

        internal void Unplugged()
        {
            if (open) OnDisConnected?.Invoke(this);
        }

        public void Dispose()
        {
            if (!open) return;
            open = false;
            lock (StandInBus.Lock) bridge.Opened.Remove(this);
        }
    }
}

namespace UsbHid.USB.Classes
{
    public class VidPidMatcher
    {
        public VidPidMatcher(uint vid, uint pid)
        {
            Vid = vid;
            Pid = pid;
        }

        internal uint Vid { get; }
        internal uint Pid { get; }
    }

    public static class DeviceDiscovery
    {
        /// <summary>The plugged-in bridges that match: device path to its VID/PID text.</summary>
        public static List<KeyValuePair<string, string>> FindHidDevices(VidPidMatcher matcher)
        {
            return StandInBus.Find(b => b.Vid == matcher.Vid && b.Pid == matcher.Pid)
                .Select(b => new KeyValuePair<string, string>(b.Path, $"VID_{b.Vid:X4}&PID_{b.Pid:X4}"))
                .ToList();
        }
    }
}

namespace UsbHid.USB.Classes.Messaging
{
    /// <summary>One output report: [0 (report id), length, data..., zero padding].</summary>
    public class CommandMessage
    {
        public CommandMessage(byte length, byte[] data, int reportLength)
        {
            Report = new byte[reportLength];
            Report[1] = length;
            Array.Copy(data, 0, Report, 2, Math.Min(data.Length, reportLength - 2));
        }

        internal byte[] Report { get; }
    }
}

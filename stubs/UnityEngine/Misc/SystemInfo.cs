// Stand-in for UnityEngine.SystemInfo (Unity engine), written from the game's calls.
// Read from this machine; the battery from /sys/class/power_supply when there is one.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum BatteryStatus { Unknown, Charging, Discharging, NotCharging, Full }

    public static class SystemInfo
    {
        public static string deviceModel
        {
            get
            {
                string model = ReadLine("/sys/devices/virtual/dmi/id/product_name");
                return string.IsNullOrEmpty(model) ? RuntimeInformation.OSArchitecture.ToString() : model;
            }
        }

        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        // 0..1, or -1 when the machine has no battery.
        public static float batteryLevel
        {
            get
            {
                string battery = FindBattery();
                if (battery == null || !int.TryParse(ReadLine(Path.Combine(battery, "capacity")), out int percent)) return -1f;
                return percent / 100f;
            }
        }

        public static BatteryStatus batteryStatus
        {
            get
            {
                string battery = FindBattery();
                switch (battery == null ? null : ReadLine(Path.Combine(battery, "status")))
                {
                    case "Charging": return BatteryStatus.Charging;
                    case "Discharging": return BatteryStatus.Discharging;
                    case "Not charging": return BatteryStatus.NotCharging;
                    case "Full": return BatteryStatus.Full;
                    default: return BatteryStatus.Unknown;
                }
            }
        }

        private static string FindBattery()
        {
            const string root = "/sys/class/power_supply";
            if (!Directory.Exists(root)) return null;
            foreach (string dir in Directory.GetDirectories(root))
                if (ReadLine(Path.Combine(dir, "type")) == "Battery") return dir;
            return null;
        }

        private static string ReadLine(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
    }
}

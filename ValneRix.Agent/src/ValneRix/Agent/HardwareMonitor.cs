using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace ValneRix.Agent;

/// <summary>
/// Monitoratge de hardware: CPU %, RAM %, discs, xarxa, temperatura i bateria.
/// Usa System.Diagnostics.PerformanceCounter i GlobalMemoryStatusEx.
/// </summary>
internal static class HardwareMonitor
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
        public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    private static PerformanceCounter? _cpuCounter;
    private static float _lastCpu;

    private static readonly Dictionary<string, (long txBytes, long rxBytes)> _prevNet = new();
    private static readonly Dictionary<string, (double txBps, double rxBps)> _netRates = new();
    private static DateTime _lastNetTime = DateTime.MinValue;

    private static double? _lastTempCelsius;
    private static int? _batteryPct;
    private static bool _batteryCharging;
    private static bool _hasBattery;
    private static bool _batteryChecked;
    private static DateTime _lastBatteryTime = DateTime.MinValue;

    /// <summary>
    /// The first NextValue of a rate counter always returns 0; priming it here makes the first
    /// Update return a real value.
    /// </summary>
    static HardwareMonitor()
    {
        try
        {
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total", readOnly: true);
            // If the counter cannot be created, CPU is always reported as 0.
            _cpuCounter.NextValue();
        }
        catch { _cpuCounter = null; }
    }

    /// <summary>Actualitza tots els counters. Cal cridar-la periòdicament.</summary>
    public static void Update()
    {
        // CPU
        try { _lastCpu = _cpuCounter?.NextValue() ?? 0f; } catch { }

        // Network
        UpdateNetwork();

        // Temperature — pot tornar null si no suportat
        try { _lastTempCelsius = ReadCpuTempCelsius(); } catch { }

        // Bateria cada 30s
        if ((DateTime.UtcNow - _lastBatteryTime).TotalSeconds >= 30)
        {
            try { UpdateBattery(); } catch { }
        }
    }

    private static void UpdateBattery()
    {
        using var mos = new System.Management.ManagementObjectSearcher(
            "SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery");
        foreach (System.Management.ManagementObject mo in mos.Get())
        {
            _hasBattery    = true;
            _batteryChecked = true;
            _batteryPct    = Convert.ToInt32(mo["EstimatedChargeRemaining"]);
            var status     = Convert.ToInt32(mo["BatteryStatus"]);
            // 1=discharging, 2=AC online, 6-8=charging
            _batteryCharging = status == 2 || (status >= 6 && status <= 8);
            _lastBatteryTime = DateTime.UtcNow;
            // Only the first battery instance is read; others are ignored.
            return;
        }
        _hasBattery     = false;
        _batteryChecked = true;
        _lastBatteryTime = DateTime.UtcNow;
    }

    /// <summary>Retorna si l'equip té bateria.</summary>
    public static bool HasBattery()
    {
        if (!_batteryChecked)
        {
            try { UpdateBattery(); } catch { }
        }
        return _hasBattery;
    }

    private static void UpdateNetwork()
    {
        var now     = DateTime.UtcNow;
        double secs = (now - _lastNetTime).TotalSeconds;
        // Samples less than 0.5 s apart are skipped so that a tiny divisor does not inflate the
        // rates. On the first call secs is huge, so only a baseline is stored.
        if (secs < 0.5) return;

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

            try
            {
                var stats = nic.GetIPv4Statistics();
                var name  = nic.Name;

                if (_prevNet.TryGetValue(name, out var prev) && secs > 0)
                {
                    // Math.Max clamps a negative delta, for example after a counter reset, to 0.
                    // For example, 5,000,000 bytes over 2 s gives 2,500,000 B/s.
                    double txBps = Math.Max(0, (stats.BytesSent     - prev.txBytes) / secs);
                    double rxBps = Math.Max(0, (stats.BytesReceived - prev.rxBytes) / secs);
                    // Rates of adapters that go down are never removed, so their last value keeps
                    // being reported.
                    _netRates[name] = (txBps, rxBps);
                }
                _prevNet[name] = (stats.BytesSent, stats.BytesReceived);
            }
            catch { }
        }
        _lastNetTime = now;
    }

    private static double? ReadCpuTempCelsius()
    {
        using var mos = new System.Management.ManagementObjectSearcher(
            @"root\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");

        double total    = 0;
        int    count    = 0;
        foreach (System.Management.ManagementObject mo in mos.Get())
        {
            var val = mo["CurrentTemperature"];
            if (val == null) continue;
            // WMI retorna tenths of Kelvin
            total += Convert.ToDouble(val) / 10.0 - 273.15;
            count++;
        }
        return count > 0 ? total / count : null;
    }

    /// <summary>Retorna el snapshot com a JsonObject.</summary>
    public static JsonObject GetSnapshot()
    {
        // RAM
        var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        GlobalMemoryStatusEx(ref mem);
        ulong usedRam    = mem.ullTotalPhys - mem.ullAvailPhys;
        double ramPct    = mem.ullTotalPhys > 0 ? (double)usedRam / mem.ullTotalPhys * 100.0 : 0;

        // Discs
        var discsArr = new JsonArray();
        foreach (var di in DriveInfo.GetDrives())
        {
            if (di.DriveType != DriveType.Fixed) continue;
            try
            {
                // Drives that are not ready throw on TotalSize and are skipped by the catch.
                long used   = di.TotalSize - di.AvailableFreeSpace;
                double pct  = di.TotalSize > 0 ? (double)used / di.TotalSize * 100.0 : 0;
                discsArr.Add(new JsonObject
                {
                    ["letter"]  = di.Name.TrimEnd('\\', '/'),
                    ["usedPct"] = Math.Round(pct, 1),
                    ["usedGb"]  = Math.Round(used     / 1_073_741_824.0, 1),
                    ["totalGb"] = Math.Round(di.TotalSize / 1_073_741_824.0, 1)
                });
            }
            catch { }
        }

        // Network rates
        var netObj = new JsonObject();
        foreach (var (name, (tx, rx)) in _netRates)
            netObj[name] = new JsonObject { ["txBps"] = (long)Math.Round(tx), ["rxBps"] = (long)Math.Round(rx) };

        var snapshot = new JsonObject
        {
            ["cpu"]          = Math.Round(_lastCpu, 1),
            ["ramPct"]       = Math.Round(ramPct, 1),
            ["ramUsedGb"]    = Math.Round(usedRam / 1_073_741_824.0, 1),
            ["ramTotalGb"]   = Math.Round(mem.ullTotalPhys / 1_073_741_824.0, 1),
            ["discs"]        = discsArr,
            ["net"]          = netObj
        };

        if (_lastTempCelsius.HasValue)
            snapshot["tempCpu"] = Math.Round(_lastTempCelsius.Value, 1);

        // Battery fields are left out entirely when no battery is present, instead of being sent
        // as null.
        if (_hasBattery && _batteryPct.HasValue)
        {
            snapshot["batteryPct"]      = _batteryPct.Value;
            snapshot["batteryCharging"] = _batteryCharging;
        }

        return snapshot;
    }
}

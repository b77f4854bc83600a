/*
 * Builds the JSON messages that describe this machine to the agent's server. The full "sysinfo"
 * payload comes from WMI, the registry and .NET environment values. The lighter "netinfo" payload
 * lists active network addresses, and standalone helpers give the OS caption, boot time, chassis
 * type and write-filter state. BuildSysInfoPayload calls CollectData, which merges
 * CollectIdentifiers and CollectWindowsInfo, fills fallbacks where WMI returned nothing, adds
 * agent metadata and the AddSecurityInfo blocks, then hashes the serialized result with SHA-384 so
 * unchanged data need not be resent. Almost every query sits in a try/catch that swallows errors,
 * so a failing source leaves fields missing or empty instead of throwing. No static state exists,
 * so every call queries everything again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace ValneRix.Agent;

internal static class SysInfoCollector
{
    // ── Sysinfo (WMI-based, expensive) ───────────────────────────────────────

    /// <summary>
    /// Collects full system info via WMI and builds the sysinfo payload.
    /// Returns ("", false) when the server already has the same hash (no change).
    /// </summary>
    public static (string payload, bool shouldSend) BuildSysInfoPayload(string serverHash)
    {
        // The hash is taken over the data before the "hash" key is added. JsonObject keeps
        // insertion order, so identical machine data serializes to the identical string and
        // therefore to the identical hash.
        var data    = CollectData();
        var json    = data.ToJsonString();
        var hash    = ComputeHash(json);

        // This is an ordinal, case-sensitive comparison against the lowercase hex from
        // ComputeHash. A null or differing server hash always leads to a send.
        if (serverHash == hash)
            return (string.Empty, false);

        // This mutates the collected object, so the sent data carries the hash the server can hand
        // back on the next call.
        data["hash"] = hash;
        var payload = new JsonObject { ["action"] = "sysinfo", ["data"] = data };
        return (payload.ToJsonString(), true);
    }

    // ── Netinfo (cheap) ──────────────────────────────────────────────────────

    /// <summary>
    /// Collects current network interface info and returns the netinfo JSON payload.
    /// </summary>
    public static string BuildNetInfoPayload()
    {
        // Keys are interface names and each value is an array of address entries. An interface
        // with no IPv4 or IPv6 unicast address is left out entirely.
        var netif2 = new JsonObject();
        try
        {
            // If enumeration throws midway, the outer catch returns whatever interfaces were
            // already added rather than failing the whole payload.
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are not up, and loopback interfaces, are skipped. This is why
                // "internal" is always written as false below.
                if (iface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                    iface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var ipList = new JsonArray();
                foreach (var addr in iface.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork &&
                        addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                        continue;

                    var entry = new JsonObject
                    {
                        ["address"] = addr.Address.ToString(),
                        ["family"]  = addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? "IPv4" : "IPv6",
                    };

                    if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && addr.IPv4Mask != null)
                    {
                        entry["netmask"] = addr.IPv4Mask.ToString();
                        int bits = addr.IPv4Mask.GetAddressBytes().Sum(b => BitCount(b));
                        entry["cidr"]    = $"{addr.Address}/{bits}";
                    }

                    // PhysicalAddress.ToString yields uppercase hex with no separators, so a
                    // 6-byte address is 12 characters. It is regrouped as "00:1a:2b:3c:4d:5e" from
                    // "001A2B3C4D5E". Any other length, such as an empty address, is passed
                    // through as is. The same MAC is repeated on every address entry of the
                    // interface.
                    string mac = iface.GetPhysicalAddress().ToString();
                    if (mac.Length == 12)
                        mac = string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2))).ToLower();
                    entry["mac"]      = mac;
                    entry["internal"] = false;

                    // Reading Speed can throw on some interfaces, so 0 stands in for it then. The
                    // value is the .NET link speed in bits per second.
                    try { entry["speed"] = iface.Speed; } catch { entry["speed"] = 0; }

                    ipList.Add(entry);
                }

                if (ipList.Count > 0)
                    netif2[iface.Name] = ipList;
            }
        }
        catch { }

        return new JsonObject { ["action"] = "netinfo", ["netif2"] = netif2 }.ToJsonString();
    }

    // ── OS caption (Registry-based, cheap) ───────────────────────────────────

    /// <summary>
    /// Returns the OS caption from WMI Win32_OperatingSystem (e.g. "Microsoft Windows 10 Pro"),
    /// appending the build version from the registry when available.
    /// </summary>
    public static string GetOsCaption()
    {
        // WmiFirst only reads the first row and swallows query errors, leaving the caption empty
        // when WMI is unavailable. The next line then substitutes "Windows".
        string caption = "";
        WmiFirst("SELECT Caption FROM Win32_OperatingSystem", row =>
        {
            caption = WmiStr(row, "Caption");
        });
        if (string.IsNullOrEmpty(caption)) caption = "Windows";

        // Append version details from registry (DisplayVersion / CurrentBuildNumber)
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (root != null)
            {
                var displayVersion = root.GetValue("DisplayVersion")?.ToString();
                var currentBuild   = root.GetValue("CurrentBuildNumber")?.ToString();
                // Version details are appended only when both registry values are present, for
                // example "Microsoft Windows 11 Pro - 23H2/22631". If either is missing, the WMI
                // caption stays unchanged.
                if (!string.IsNullOrEmpty(displayVersion) && !string.IsNullOrEmpty(currentBuild))
                    caption = $"{caption} - {displayVersion}/{currentBuild}";
            }
        }
        catch { }

        return caption;
    }

    // ── OS boot time ──────────────────────────────────────────────────────────

    /// <summary>
    /// Returns the OS last boot time as Unix milliseconds (for JS new Date()).
    /// </summary>
    public static long GetLastBootUpTimeMs()
    {
        try
        {
            // Avoid inaccurate WMI datetime parsing. 
            // Calculating via Tick64 eliminates Local vs UTC parsing bugs.
            var now = DateTimeOffset.UtcNow;
            // Environment.TickCount64 counts milliseconds since system start, so subtracting it
            // from the current Unix time gives the boot instant. For example, 1,700,000,000,000
            // minus an uptime of 3,600,000 gives 1,699,996,400,000. Because the two values are
            // read separately, repeated calls can differ by a millisecond or so.
            return now.ToUnixTimeMilliseconds() - Environment.TickCount64;
        }
        catch { return 0; }
    }

    // ── Full data collection ──────────────────────────────────────────────────

    private static JsonObject CollectData()
    {
        JsonObject identifiers;
        // Each collector is guarded on its own, so one that throws becomes an empty object without
        // discarding the other.
        try { identifiers = CollectIdentifiers(); } catch { identifiers = new JsonObject(); }
        JsonObject windows;
        try { windows = CollectWindowsInfo(); } catch { windows = new JsonObject(); }

        // Fallbacks if WMI queries failed (e.g. in W11 IoT ARM64 Kiosk mode)
        if (!identifiers.ContainsKey("cpu_name") || string.IsNullOrEmpty(identifiers["cpu_name"]?.GetValue<string>()))
        {
            // A missing or empty cpu_name is taken to mean WMI gave nothing. Several identity
            // fields are then overwritten, not merely filled, from Environment values.
            // product_uuid becomes the first interface's MAC text in uppercase without separators,
            // or "unknown" when there is no interface.
            identifiers["cpu_name"]       = Environment.ProcessorCount + "-core processor";
            identifiers["bios_vendor"]    = "Unknown";
            identifiers["board_vendor"]   = Environment.MachineName;
            identifiers["product_name"]   = Environment.MachineName;
            identifiers["product_uuid"]   = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault()?.GetPhysicalAddress().ToString() ?? "unknown";
        }

        // osinfo is absent when the Win32_OperatingSystem query returned no row or
        // CollectWindowsInfo threw. The build number then picks the caption, so a version such as
        // 10.0.22631.0 has build 22631, which is at least 22000, giving "Microsoft Windows 11".
        if (windows["osinfo"] == null)
        {
            var ver = Environment.OSVersion.Version;
            windows["osinfo"] = new JsonObject
            {
                ["Caption"] = ver.Build >= 22000 ? "Microsoft Windows 11" : "Microsoft Windows 10",
                ["Version"] = ver.ToString(),
                ["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                ["CSName"] = Environment.MachineName
            };
        }
        
        // CollectWindowsInfo always sets "cpu", but possibly as an empty array. When it is empty
        // or absent, a single synthetic entry is made. Both counts use ProcessorCount, written as
        // strings to match the string values WmiStr produces elsewhere.
        if (windows["cpu"] == null || windows["cpu"].AsArray().Count == 0)
        {
            windows["cpu"] = new JsonArray
            {
                new JsonObject
                {
                    // This runs after the identifiers fallback above, so cpu_name is already
                    // non-empty whenever that fallback applied.
                    ["Name"] = identifiers["cpu_name"]?.GetValue<string>() ?? "",
                    ["NumberOfCores"] = Environment.ProcessorCount.ToString(),
                    ["NumberOfLogicalProcessors"] = Environment.ProcessorCount.ToString()
                }
            };
        }

        // In System.Text.Json a node can have only one parent. Once attached here, identifiers and
        // windows must not be added to another object without being cloned first.
        var hardware = new JsonObject
        {
            ["identifiers"] = identifiers,
            ["windows"]     = windows,
        };

        // The serial number is chosen from the BIOS, chassis and board serials already gathered in
        // identifiers, by GetBestSerial's priority order.
        var sit = new JsonObject
        {
            ["version"]          = AgentVersion.Version,
            ["buildDate"]        = AgentVersion.BuildDate,
            ["hasBattery"]       = HardwareMonitor.HasBattery(),
            ["chassisType"]      = GetChassisType(),
            ["serialNumber"]     = GetBestSerial(identifiers),
            ["sitProtectActive"] = IsSitProtectActive(),
        };

        var root = new JsonObject
        {
            ["hardware"]      = hardware,
            ["pendingReboot"] = IsPendingReboot(),
            ["sit"]           = sit,
        };

        // Security blocks are added last but before BuildSysInfoPayload hashes the data. A change
        // in antivirus, firewall or Defender state therefore also changes the hash.
        AddSecurityInfo(root);
        return root;
    }

    /// <summary>Adds the security and Defender blocks into the sysinfo root.</summary>
    public static void AddSecurityToCoreInfo(JsonObject root) => AddSecurityInfo(root);

    private static void AddSecurityInfo(JsonObject root)
    {
        try
        {
            // If this namespace cannot be reached, the catch below skips the whole "wsc" block, so
            // the key is absent rather than reported as "NO".
            var scope = new ManagementScope(@"\\.\root\SecurityCenter2");
            scope.Connect();

            // Only the presence of at least one AntiVirusProduct row is checked. productState is
            // selected but its value is not examined, so any registered product yields "OK".
            bool avFound = false;
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT productState FROM AntiVirusProduct")))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    avFound = true;
                    break;
                }
            }

            bool hasFirewall = IsFirewallActive();

            root["wsc"] = new JsonObject
            {
                ["antiVirus"]  = avFound ? "OK" : "NO",
                ["firewall"]   = hasFirewall ? "OK" : "NO",
                ["autoUpdate"] = GetWindowsUpdateStatus(),
            };
        }
        catch { }

        try
        {
            // The "defender" key is only added when the query returns a row. A null
            // RealTimeProtectionEnabled value is reported as false.
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Defender");
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus"));
            foreach (ManagementObject obj in searcher.Get())
            {
                root["defender"] = new JsonObject
                {
                    ["RealTimeProtection"] = obj["RealTimeProtectionEnabled"] != null && Convert.ToBoolean(obj["RealTimeProtectionEnabled"]),
                };
                break;
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns "NO" only when the policy value NoAutoUpdate is a DWORD equal to 1. Every other
    /// path, including a missing key, a missing LastSuccessTime or a registry error, ends in "OK".
    /// </summary>
    private static string GetWindowsUpdateStatus()
    {
        try
        {
            using var au = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU");
            var noAutoUpdate = au?.GetValue("NoAutoUpdate");
            // Registry DWORD values come back as int, so the pattern match only succeeds for a
            // DWORD. A string value "1" would not count.
            if (noAutoUpdate is int v && v == 1)
                return "NO";
        }
        catch { }

        try
        {
            using var updates = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install");
            var lastSuccessTime = updates?.GetValue("LastSuccessTime")?.ToString();
            if (!string.IsNullOrEmpty(lastSuccessTime))
                return "OK";
        }
        catch { }

        return "OK"; // Default fallback
    }

    // ── Hardware identifiers ──────────────────────────────────────────────────

    private static JsonObject CollectIdentifiers()
    {
        // A key is present only when its query returned a row. Each value is a trimmed string,
        // possibly empty, because WmiStr never returns null.
        var ids = new JsonObject();

        // BIOS
        WmiFirst("SELECT Manufacturer,SMBIOSBIOSVersion,SerialNumber,ReleaseDate FROM Win32_BIOS", row =>
        {
            ids["bios_vendor"]  = WmiStr(row, "Manufacturer");
            ids["bios_version"] = WmiStr(row, "SMBIOSBIOSVersion");
            ids["bios_serial"]  = WmiStr(row, "SerialNumber");
            ids["bios_date"]    = WmiStr(row, "ReleaseDate");
        });

        // Motherboard
        WmiFirst("SELECT Product,SerialNumber,Manufacturer,Version FROM Win32_BaseBoard", row =>
        {
            ids["board_name"]    = WmiStr(row, "Product");
            ids["board_serial"]  = WmiStr(row, "SerialNumber");
            ids["board_vendor"]  = WmiStr(row, "Manufacturer");
            ids["board_version"] = WmiStr(row, "Version");
        });

        // Chassis / product
        WmiFirst("SELECT Model,Manufacturer FROM Win32_ComputerSystem", row =>
        {
            ids["product_name"]        = WmiStr(row, "Model");
            ids["chassis_manufacturer"] = WmiStr(row, "Manufacturer");
        });
        WmiFirst("SELECT UUID FROM Win32_ComputerSystemProduct", row =>
        {
            ids["product_uuid"] = WmiStr(row, "UUID");
        });
        WmiFirst("SELECT SerialNumber,SMBIOSAssetTag FROM Win32_SystemEnclosure", row =>
        {
            ids["chassis_serial"]   = WmiStr(row, "SerialNumber");
            ids["chassis_assettag"] = WmiStr(row, "SMBIOSAssetTag");
        });

        // CPU
        WmiFirst("SELECT Name FROM Win32_Processor", row =>
        {
            ids["cpu_name"] = WmiStr(row, "Name");
        });

        // GPU
        var gpuNames = new JsonArray();
        WmiAll("SELECT Name FROM Win32_VideoController", row =>
        {
            var name = WmiStr(row, "Name");
            // Blank adapter names are dropped, so gpu_name lists only non-empty names.
            if (!string.IsNullOrEmpty(name)) gpuNames.Add(JsonValue.Create(name));
        });
        // Unlike CollectWindowsInfo, the GPU and storage arrays are attached only when non-empty,
        // so their keys may be missing altogether.
        if (gpuNames.Count > 0) ids["gpu_name"] = gpuNames;

        // Storage
        var storage = new JsonArray();
        WmiAll("SELECT Caption,Model,Size FROM Win32_DiskDrive", row =>
        {
            storage.Add(new JsonObject
            {
                ["Caption"] = WmiStr(row, "Caption"),
                ["Model"]   = WmiStr(row, "Model"),
                ["Size"]    = WmiStr(row, "Size"),
            });
        });
        if (storage.Count > 0) ids["storage_devices"] = storage;

        return ids;
    }

    // ── Windows info ──────────────────────────────────────────────────────────

    private static JsonObject CollectWindowsInfo()
    {
        // memory, cpu, gpu, drives and volumes are always set here, possibly empty. osinfo is set
        // only when the OS query yields a row, which is why CollectData checks it for null.
        var win = new JsonObject();

        // Memory modules
        var memory = new JsonArray();
        WmiAll("SELECT BankLabel,Capacity,DeviceLocator,Manufacturer,PartNumber,SerialNumber,Speed,SMBIOSMemoryType FROM Win32_PhysicalMemory", row =>
        {
            memory.Add(new JsonObject
            {
                ["BankLabel"]     = WmiStr(row, "BankLabel"),
                ["Capacity"]      = WmiStr(row, "Capacity"),
                ["DeviceLocator"] = WmiStr(row, "DeviceLocator"),
                ["Manufacturer"]  = WmiStr(row, "Manufacturer"),
                ["PartNumber"]    = WmiStr(row, "PartNumber"),
                ["SerialNumber"]  = WmiStr(row, "SerialNumber"),
                ["Speed"]         = WmiStr(row, "Speed"),
                ["SMBIOSMemoryType"] = WmiStr(row, "SMBIOSMemoryType"),
            });
        });
        win["memory"] = memory;

        // OS info
        WmiFirst("SELECT BuildNumber,Caption,CSName,InstallDate,LastBootUpTime,Manufacturer,OSArchitecture,RegisteredUser,SerialNumber,ServicePackMajorVersion,SystemDirectory,Version FROM Win32_OperatingSystem", row =>
        {
            win["osinfo"] = new JsonObject
            {
                ["BuildNumber"]              = WmiStr(row, "BuildNumber"),
                ["Caption"]                  = WmiStr(row, "Caption"),
                ["CSName"]                   = WmiStr(row, "CSName"),
                ["InstallDate"]              = WmiStr(row, "InstallDate"),
                ["LastBootUpTime"]           = WmiStr(row, "LastBootUpTime"),
                ["Manufacturer"]             = WmiStr(row, "Manufacturer"),
                ["OSArchitecture"]           = WmiStr(row, "OSArchitecture"),
                ["RegisteredUser"]           = WmiStr(row, "RegisteredUser"),
                ["SerialNumber"]             = WmiStr(row, "SerialNumber"),
                ["ServicePackMajorVersion"]  = WmiStr(row, "ServicePackMajorVersion"),
                ["SystemDirectory"]          = WmiStr(row, "SystemDirectory"),
                ["Version"]                  = WmiStr(row, "Version"),
            };
        });

        // CPU
        var cpus = new JsonArray();
        WmiAll("SELECT Caption,DeviceID,Manufacturer,MaxClockSpeed,Name,NumberOfCores,NumberOfLogicalProcessors,SocketDesignation FROM Win32_Processor", row =>
        {
            cpus.Add(new JsonObject
            {
                ["Caption"]                  = WmiStr(row, "Caption"),
                ["DeviceID"]                 = WmiStr(row, "DeviceID"),
                ["Manufacturer"]             = WmiStr(row, "Manufacturer"),
                ["MaxClockSpeed"]            = WmiStr(row, "MaxClockSpeed"),
                ["Name"]                     = WmiStr(row, "Name"),
                ["NumberOfCores"]            = WmiStr(row, "NumberOfCores"),
                ["NumberOfLogicalProcessors"] = WmiStr(row, "NumberOfLogicalProcessors"),
                ["SocketDesignation"]        = WmiStr(row, "SocketDesignation"),
            });
        });
        win["cpu"] = cpus;

        // GPU
        var gpus = new JsonArray();
        WmiAll("SELECT Name,CurrentHorizontalResolution,CurrentVerticalResolution FROM Win32_VideoController", row =>
        {
            gpus.Add(new JsonObject
            {
                ["Name"]                       = WmiStr(row, "Name"),
                ["CurrentHorizontalResolution"] = WmiStr(row, "CurrentHorizontalResolution"),
                ["CurrentVerticalResolution"]  = WmiStr(row, "CurrentVerticalResolution"),
            });
        });
        win["gpu"] = gpus;

        // Physical drives
        var drives = new JsonArray();
        WmiAll("SELECT Caption,DeviceID,Model,Partitions,Size,Status FROM Win32_DiskDrive", row =>
        {
            drives.Add(new JsonObject
            {
                ["Caption"]    = WmiStr(row, "Caption"),
                ["DeviceID"]   = WmiStr(row, "DeviceID"),
                ["Model"]      = WmiStr(row, "Model"),
                ["Partitions"] = WmiStr(row, "Partitions"),
                ["Size"]       = WmiStr(row, "Size"),
                ["Status"]     = WmiStr(row, "Status"),
            });
        });
        win["drives"] = drives;

        // Logical volumes (C:\, D:\ …)
        var volumes = new JsonObject();
        try
        {
            // Each drive has its own try, so a drive that throws while being read, such as one
            // removed mid-scan, is skipped without losing the others.
            foreach (var drive in System.IO.DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady) continue;
                    // MeshCentral takes only alphanumeric keys: a mount point with no drive
                    // letter ("/" off Windows) would make the server drop the whole sysinfo.
                    if (!char.IsLetterOrDigit(drive.Name[0])) continue;
                    // The key is the first character of the drive name, so "C:\" becomes "C".
                    // Sizes are in bytes, and AvailableFreeSpace is the space available to the
                    // current user, which can be less than the total free space when quotas apply.
                    volumes[drive.Name[0].ToString()] = new JsonObject
                    {
                        ["size"]          = drive.TotalSize,
                        ["sizeremaining"] = drive.AvailableFreeSpace,
                        ["name"]          = drive.VolumeLabel,
                    };
                }
                catch { }
            }
        }
        catch { }
        win["volumes"] = volumes;

        return win;
    }

    // --- Hardware/Security Status --------------------------------------------------

    /// <summary>
    /// Returns Win32_SystemEnclosure.ChassisTypes first element (DMTF table).
    /// 8=Portable, 9=Laptop, 10=Notebook.
    /// 0 = unknown.
    /// </summary>
    public static int GetChassisType()
    {
        try
        {
            // Only the first element of the first enclosure row that has a non-empty uint16 array
            // is returned. A value of any other type makes the cast yield null, and the loop moves
            // on.
            using var s = new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure");
            foreach (ManagementObject obj in s.Get())
            {
                var types = obj["ChassisTypes"] as ushort[];
                if (types != null && types.Length > 0)
                    return types[0];
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Returns false if Windows Firewall is explicitly disabled on any profile (Standard, Public, Domain).
    /// Defaults to true if the registry check fails.
    /// </summary>
    private static bool IsFirewallActive()
    {
        // Profiles are checked in this order, and the first one with EnableFirewall equal to the
        // DWORD 0 returns false. A missing key, a missing value, a non-DWORD value or a read error
        // all leave that profile counted as enabled.
        var profiles = new[] { "StandardProfile", "PublicProfile", "DomainProfile" };
        
        foreach (var profile in profiles)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\{profile}");
                var enable = key?.GetValue("EnableFirewall");
                if (enable is int val && val == 0)
                {
                    // Firewall is explicitly disabled in this profile
                    return false;
                }
            }
            catch { }
        }

        // If we couldn't confirm it's disabled (e.g., key missing or value 1), assume active
        return true;
    }

    /// <summary>
    /// Returns true if a Windows Update reboot is pending.
    /// </summary>
    private static bool IsPendingReboot()
    {
        try
        {
            // Only the key's existence matters; none of its values are read. Any exception while
            // opening it is reported as no pending reboot.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            return key != null;
        }
        catch { return false; }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string ComputeHash(string json) =>
        Convert.ToHexString(SHA384.HashData(Encoding.UTF8.GetBytes(json))).ToLower();

    /// <summary>
    /// The action runs on the first row only. An exception thrown by the query or by the action is
    /// swallowed, so the action may already have written some fields when it fails.
    /// </summary>
    private static void WmiFirst(string query, Action<ManagementObject> action)
    {
        try
        {
            using var s = new ManagementObjectSearcher(query);
            foreach (ManagementObject obj in s.Get()) { action(obj); break; }
        }
        catch { }
    }

    /// <summary>
    /// The action runs for every row. If one throws, iteration stops there, and the rows already
    /// handled keep their effects.
    /// </summary>
    private static void WmiAll(string query, Action<ManagementObject> action)
    {
        try
        {
            using var s = new ManagementObjectSearcher(query);
            foreach (ManagementObject obj in s.Get()) action(obj);
        }
        catch { }
    }

    private static string WmiStr(ManagementObject obj, string prop)
    {
        // A null property becomes "", and an unknown property name, which makes the indexer throw,
        // also becomes "". The result is therefore never null.
        try { return obj[prop]?.ToString()?.Trim() ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// The first serial that is not a common placeholder wins, in the order BIOS, chassis, board.
    /// For example, BIOS "To Be Filled By O.E.M.", chassis "default string" and board "ABC123" give
    /// "ABC123", since the placeholder comparison ignores case. A missing key reads as "" and is
    /// skipped.
    /// </summary>
    private static string GetBestSerial(JsonObject ids)
    {
        var keys = new[] { "bios_serial", "chassis_serial", "board_serial" };
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "To Be Filled By O.E.M.", "Default string", "None", "N/A", "0", "" };
        foreach (var k in keys)
        {
            var v = ids[k]?.GetValue<string>()?.Trim() ?? "";
            if (!skip.Contains(v) && v.Length > 0) return v;
        }
        return "";
    }

    /// <summary>
    /// This counts set bits by testing the low bit and shifting right until the byte is zero. For
    /// example, 255 gives 8 and 252 (11111100) gives 6.
    /// </summary>
    private static int BitCount(byte b) { int c = 0; while (b != 0) { c += b & 1; b >>= 1; } return c; }

    // ── SIT Protect (UWF) ────────────────────────────────────────────────────────

    /// <summary>
    /// Checks whether Unified Write Filter is currently enabled on the device.
    /// Queries root\standardcimv2\embedded for UWF_Filter.CurrentEnabled.
    /// Used in sysinfo.data.sit.sitProtectActive.
    /// </summary>
    public static bool IsSitProtectActive()
    {
        try
        {
            // If this namespace is absent or the query fails, the catch makes the result false.
            var scope = new ManagementScope(@"\\.\root\standardcimv2\embedded");
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT CurrentEnabled FROM UWF_Filter"));
            foreach (ManagementObject obj in searcher.Get())
            {
                var enabled = obj["CurrentEnabled"];
                // Returns true as soon as any UWF_Filter row reports CurrentEnabled as true. A
                // null or non-boolean value counts as not enabled.
                if (enabled is bool b && b) return true;
            }
        }
        catch { }
        return false;
    }
}

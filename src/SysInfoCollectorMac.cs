using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Linq;

namespace AlveNex
{
    public static class SysInfoCollectorMac
    {
        public static string GetOsCaption()
        {
            try
            {
                string ver  = RunCapture("sw_vers", "-productVersion").Trim();
                string name = RunCapture("sw_vers", "-productName").Trim();
                string? marketing = MarketingNameFromVersion(ver);
                // Versions whose major number isn't in the table get no marketing name, for
                // example "macOS 10.15.7".
                return marketing != null ? $"{name} {marketing} {ver}" : $"{name} {ver}";
            }
            catch { return "macOS"; }
        }

        private static string? MarketingNameFromVersion(string ver)
        {
            // Only the major component counts, so "14.5" and "14.0" both map to Sonoma; an empty
            // version maps to null.
            string major = ver.Split('.')[0];
            return major switch
            {
                "26" => "Tahoe",
                "15" => "Sequoia",
                "14" => "Sonoma",
                "13" => "Ventura",
                "12" => "Monterey",
                "11" => "Big Sur",
                _    => null,
            };
        }
        
        public static long GetLastBootUpTimeMs()
        {
            try
            {
                // kern.boottime returns a sysctl structure: { sec = 1715340000, usec = 123456 }
                string raw = RunCapture("sysctl", "-n kern.boottime");
                
                // Use regex to extract the 'sec' value safely
                var match = System.Text.RegularExpressions.Regex.Match(raw.Trim(), @"sec\s*=\s*(\d+)");
                
                // Any unparsed output or exception falls through to the fallback below, so callers
                // can't tell a real boot time from the estimate.
                if (match.Success && long.TryParse(match.Groups[1].Value, out long bootSeconds))
                {
                    // kern.boottime is in whole seconds, so the millisecond value always ends in
                    // 000.
                    return bootSeconds * 1000L;
                }
            }
            catch { /* swallow errors */ }
            
            // Fallback: current time minus 24 hours
            return DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeMilliseconds();
        }

        public static string BuildNetInfoPayload()
        {
            var netifArray  = new JsonArray();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Loopback is skipped, and interfaces with no unicast address are dropped
                    // below, so inactive adapters never appear in the payload.
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)  continue;
                    
                    var ipAddresses = new JsonArray();
                    foreach (var uip in nic.GetIPProperties().UnicastAddresses)
                        ipAddresses.Add(JsonValue.Create(uip.Address.ToString()));
                        
                    if (ipAddresses.Count == 0) continue;
                    
                    netifArray.Add(new JsonObject
                    {
                        ["name"] = nic.Name,
                        ["desc"] = nic.Description,
                        ["ip"]   = ipAddresses,
                        ["mac"]  = nic.GetPhysicalAddress().ToString()
                    });
                }
            }
            catch { }

            return new JsonObject {
                ["action"]  = "netinfo",
                ["netif"]   = netifArray,
                ["netif2"]  = new JsonObject()
            }.ToJsonString();
        }

        public static string BuildSysInfoPayload()
        {
            var hw = GetHardwareInfo();

            var biosObj = new JsonObject {
                ["bios_vendor"]   = "Apple Inc.",
                ["bios_version"]  = hw.OsBuild,
                ["bios_serial"]   = hw.Serial,
                ["board_vendor"]  = "Apple Inc.",
                ["board_name"]    = hw.Model,
                ["product_name"]  = hw.Model,
                ["product_uuid"]  = hw.Serial,
                ["cpu_name"]      = hw.CpuName,
            };
            if (!string.IsNullOrEmpty(hw.GpuName))
                biosObj["gpu_name"] = new JsonArray { JsonValue.Create(hw.GpuName) };

            var storageArr = new JsonArray();
            if (!string.IsNullOrEmpty(hw.DiskModel))
                storageArr.Add(new JsonObject {
                    ["Caption"] = hw.DiskModel, ["Model"] = hw.DiskModel,
                    ["Size"] = (long)(hw.DiskSizeGb * 1024L * 1024L * 1024L) });
            if (storageArr.Count > 0) biosObj["storage_devices"] = storageArr;

            var windowsObj= new JsonObject {
                ["osinfo"] = new JsonObject {
                    ["Caption"]        = hw.OsCaption,
                    ["Version"]        = hw.OsVersion,
                    ["OSArchitecture"] = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64",
                    ["CSName"]         = Environment.MachineName
                },
                ["cpu"] = new JsonArray {
                    new JsonObject {
                        ["Name"] = hw.CpuName,
                        ["NumberOfCores"] = hw.CpuCores.ToString(),
                        ["NumberOfLogicalProcessors"] = Environment.ProcessorCount.ToString()
                    }
                },
                ["memory"] = new JsonArray { 
                    new JsonObject { 
                        // RamTotalMb is converted back to bytes and sent as a string; 16 GB read
                        // as 16384 MB gives "17179869184".
                        ["Capacity"] = (hw.RamTotalMb * 1024L * 1024L).ToString(), 
                        ["DeviceLocator"] = "BANK 0" 
                    } 
                }
            };
            var volumesObj = new JsonObject();
            try
            {
                int volIdx = 0;
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    
                    string mountPoint = drive.RootDirectory.FullName;
                    // Only the root volume and volumes under /Volumes/ are listed, which skips
                    // system mounts such as those under /System/Volumes.
                    if (mountPoint != "/" && !mountPoint.StartsWith("/Volumes/")) continue;
                    
                    string label = mountPoint == "/" ? "Macintosh HD" : mountPoint.Replace("/Volumes/", "").TrimEnd('/');
                    // Every non-alphanumeric character becomes "_", so "My Disk" and "My-Disk"
                    // both map to "My_Disk" and the later one overwrites the earlier in
                    // volumesObj.
                    string volKey = System.Text.RegularExpressions.Regex.Replace(label, "[^a-zA-Z0-9]", "_");
                    // An empty key falls back to the running index, which counts only volumes
                    // already added.
                    if (string.IsNullOrEmpty(volKey)) volKey = $"vol{volIdx}";
                    
                    volumesObj[volKey] = new JsonObject {
                        ["name"]          = label,
                        ["type"]          = drive.DriveFormat, // e.g., "APFS" or "HFS+"
                        ["size"]          = drive.TotalSize, 
                        ["sizeremaining"] = drive.AvailableFreeSpace, 
                    };
                    volIdx++;
                }
            }
            catch {}
            windowsObj["volumes"] = volumesObj;

            var hardware = new JsonObject {
                ["identifiers"] = biosObj,
                ["windows"]     = windowsObj
            };
            
            var sit = new JsonObject {
                ["version"]           = "1.1.0",
                ["buildDate"]         = "2026-05-11",
                ["hasBattery"]        = HardwareMonitorMac.HasBattery(),
                ["chassisType"]       = hw.IsLaptop ? 9 : 3,
                ["serialNumber"]      = hw.Serial,
                ["sitProtectActive"]  = false,
                ["platform"]          = "mac",
                ["modelIdentifier"]   = hw.ModelIdentifier,
                ["arch"]              = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64"
            };
            
            var data = new JsonObject {
                ["hardware"]      = hardware,
                ["pendingReboot"] = false,
                ["sit"]           = sit,
                ["antivirus"]     = new JsonObject { ["name"] = "macOS Gatekeeper", ["enabled"]  = true },
                ["firewall"]      = new JsonObject { ["enabled"]  = GetFirewallEnabled() }
            };

            // ── Hash the payload ──
            string json = data.ToJsonString();
            // The hash covers the JSON of data before the "hash" key is added, so a receiver must
            // remove "hash" and re-serialize the rest with the same property order to check it;
            // adding or reordering keys above changes the digest.
            byte[] hash = System.Security.Cryptography.SHA384.HashData(System.Text.Encoding.UTF8.GetBytes(json));
            // Lowercase hex of the 48-byte SHA-384 digest, always 96 characters.
            data["hash"] = Convert.ToHexString(hash).ToLower();

            return new JsonObject { 
                ["action"] = "sysinfo", 
                ["data"] = data 
            }.ToJsonString();
        }

        // ─── Hardware Detection ───────────────────────────────────────────
        private static HardwareInfo GetHardwareInfo()
        {
            string osCaption = "macOS";
            string osVersion = "";
            string osBuild = "";
            try
            {
                // GetOsCaption catches its own failures, so only the sw_vers calls below can leave
                // osVersion and osBuild empty.
                osCaption = GetOsCaption();
                osVersion = RunCapture("sw_vers", "-productVersion").Trim();
                osBuild = RunCapture("sw_vers", "-buildVersion").Trim();
            }
            catch { }

            string serial = "";
            string model = "";
            string modelId = "";
            bool isLaptop = false;
            string cpuName = "";
            int cpuCores = 0;
            long ramMb = 0;
            string gpuName = "";
            string diskModel = "";
            double diskSizeGb = 0;

            try
            {
                var sysOut = RunCapture("system_profiler", "SPHardwareDataType -json");
                var doc = JsonDocument.Parse(sysOut);
                
                if (doc.RootElement.TryGetProperty("SPHardwareDataType", out var hw) && hw.GetArrayLength() > 0)
                {
                    var h = hw[0];
                    serial = h.GetString("serial_number") ?? "";
                    // machine_name is preferred for display; machine_model is the fallback and
                    // also the model identifier below.
                    model = h.GetString("machine_name") ?? h.GetString("machine_model") ?? "";
                    modelId = h.GetString("machine_model") ?? "";
                    // cpu_type appears on Intel Macs and chip_type on Apple silicon, so one of the
                    // two is expected to be present.
                    cpuName = h.GetString("cpu_type") ?? h.GetString("chip_type") ?? "";
                    cpuCores = h.GetInt("number_processors", 0);

                    if (h.TryGetProperty("physical_memory", out var ramProp))
                    {
                        string ramStr = ramProp.GetString() ?? "";
                        // Only values containing "GB" are parsed; any other unit leaves ramMb at 0
                        // so the hw.memsize fallback runs. "16 GB" gives 16 * 1024 = 16384 MB.
                        if (ramStr.Contains("GB") && double.TryParse(ramStr.Replace("GB", "").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double ramGb))
                            ramMb = (long)(ramGb * 1024);
                    }
                    // The laptop guess rests only on the model name, which is empty if
                    // system_profiler failed, so that case counts as a desktop.
                    isLaptop = model.Contains("MacBook", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }

            // Runs only when system_profiler gave no usable memory figure, including when its
            // whole block failed.
            if (ramMb == 0)
            {
                try
                {
                    if (long.TryParse(RunCapture("sysctl", "-n hw.memsize").Trim(), out long rb))
                        ramMb = rb / 1024 / 1024;
                }
                catch { }
            }
            // A missing or non-integer number_processors leaves 0 here, and so does a failed parse
            // below, in which case 0 cores are reported.
            if (cpuCores == 0)
            {
                try { int.TryParse(RunCapture("sysctl", "-n hw.physicalcpu").Trim(), out cpuCores); } catch { }
            }

            try
            {
                var gpuOut = RunCapture("system_profiler", "SPDisplaysDataType -json");
                var doc = JsonDocument.Parse(gpuOut);
                if (doc.RootElement.TryGetProperty("SPDisplaysDataType", out var gpuArr) && gpuArr.GetArrayLength() > 0)
                {
                    gpuName = gpuArr[0].GetString("sppci_model") ?? "";
                }
            }
            catch { }

            try
            {
                var storageOut = RunCapture("system_profiler", "SPStorageDataType -json");
                var doc = JsonDocument.Parse(storageOut);
                if (doc.RootElement.TryGetProperty("SPStorageDataType", out var storageArr))
                {
                    foreach (var st in storageArr.EnumerateArray())
                    {
                        string devType = st.GetString("spstorage_devicetype") ?? "";
                        // The first device whose type matches any of these words is taken as the
                        // main disk; if none matches, the storage list in the payload stays empty.
                        if (devType.Contains("SSD", StringComparison.OrdinalIgnoreCase) || 
                            devType.Contains("Flash", StringComparison.OrdinalIgnoreCase) ||
                            devType.Contains("NVMe", StringComparison.OrdinalIgnoreCase) ||
                            devType.Contains("Apple", StringComparison.OrdinalIgnoreCase))
                        {
                            diskModel = st.GetString("_name") ?? st.GetString("spdisk_name") ?? "";
                            break;
                        }
                    }
                }
            }
            catch { }

            try
            {
                var mainDrive = DriveInfo.GetDrives().FirstOrDefault(d => d.RootDirectory.FullName == "/" && d.IsReady);
                
                if (mainDrive != null)
                    diskSizeGb = mainDrive.TotalSize / 1024.0 / 1024 / 1024;
            }
            catch { }

            return new HardwareInfo(osCaption, osVersion, osBuild, serial, model, modelId, isLaptop, cpuName, cpuCores, ramMb, gpuName, diskModel, diskSizeGb);
        }

        private static bool GetFirewallEnabled()
        {
            try
            {
                string fw = RunCapture("/usr/libexec/ApplicationFirewall/socketfilterfw", "--getglobalstate");
                // Any output containing "enabled" counts as on; an exception such as the tool
                // being absent reports off.
                return fw.Contains("enabled", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static string RunCapture(string exe, string args)
        {
            // Only stdout is redirected, and the exit code is never checked, so a tool that fails
            // with nothing on stdout yields an empty string, which the JSON parsers above reject.
            var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, UseShellExecute = false };
            using var p = Process.Start(psi)!;
            // Reading to the end waits until the child closes stdout, so this blocks as long as
            // the tool runs.
            return p.StandardOutput.ReadToEnd();
        }

        private record HardwareInfo(
            string OsCaption, string OsVersion, string OsBuild,
            string Serial, string Model, string ModelIdentifier, bool IsLaptop,
            string CpuName, int CpuCores, long RamTotalMb,
            string GpuName, string DiskModel, double DiskSizeGb);
    }

    internal static class JsonElementExtensions
    {
        /// <summary>
        /// Returns null for a missing key; a present value that isn't a string or null throws from
        /// GetString.
        /// </summary>
        public static string? GetString(this JsonElement el, string key) =>
            el.TryGetProperty(key, out var v) ? v.GetString() : null;
        /// <summary>
        /// Returns the fallback when the key is missing or the value isn't a JSON number that fits
        /// in an Int32.
        /// </summary>
        public static int GetInt(this JsonElement el, string key, int fallback = 0) =>
            el.TryGetProperty(key, out var v) && v.TryGetInt32(out var n) ? n : fallback;
    }
}

/*
 * Samples CPU load, RAM, per-interface network rates and CPU temperature on macOS, and reports
 * them together with disk usage as one JSON object. Update refreshes the cached static fields and
 * GetSnapshot reads them, so callers run Update periodically and call GetSnapshot between runs.
 * CPU and network figures are deltas between two Update calls, so the first call only sets
 * baselines. Every sampler swallows its own exceptions, so a failed reading leaves the last cached
 * value in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace AlveNex;

public static class HardwareMonitorMac
{
    private const string Libc = "libSystem.B.dylib";
    private const int PROCESSOR_CPU_LOAD_INFO = 2;
    private const int HOST_VM_INFO64 = 4;
    private const int HOST_VM_INFO64_COUNT = 38;

    [DllImport(Libc)] private static extern nint mach_host_self();

    [DllImport(Libc)]
    private static extern int host_processor_info(nint host, int flavor, out uint count, out nint cpuInfo, out uint cpuInfoCount);

    [DllImport(Libc)] private static extern int vm_deallocate(nint task, nint addr, nint size);
    [DllImport(Libc)] private static extern nint mach_task_self();

    [DllImport(Libc)]
    private static extern int host_statistics64(nint host, int flavor, nint hostInfoOut, ref int hostInfoCount);

    private static long[]? _prevIdle;
    private static long[]? _prevTotal;
    private static double _cpuPct;

    private static long _ramUsedMb, _ramTotalMb;

    private static double _rxBps, _txBps;
    private static Dictionary<string, (long rx, long tx)> _prevNet = new();
    private static Dictionary<string, (double rx, double tx)> _netRates = new();
    private static DateTime _prevNetTime = DateTime.UtcNow;

    private static double _tempC;
    private static DateTime _lastTempTime = DateTime.MinValue;

    /// <summary>
    /// Runs "pmset -g batt" and looks for the word "Battery" in its output, case-insensitively; any
    /// failure to run or read the tool counts as no battery.
    /// </summary>
    public static bool HasBattery()
    {
        try
        {
            var output = RunCapture("pmset", "-g batt");
            return output.Contains("Battery", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Temperature sampling starts a background task and returns at once, so its value can land
    /// after this call has finished.
    /// </summary>
    public static void Update()
    {
        UpdateCpu();
        UpdateRam();
        UpdateNet();
        UpdateTemp();
    }

    public static JsonObject GetSnapshot()
    {
        // Example: 8192 MB used of 16384 MB gives 50.0 %, and 8192 / 1024 gives 8.00 GB; a total
        // of zero, before hw.memsize has been read, yields 0 %.
        var ramPct = _ramTotalMb > 0 ? 100.0 * _ramUsedMb / _ramTotalMb : 0;
        var ramUsedGb = Math.Round(_ramUsedMb / 1024.0, 2);
        var ramTotalGb = Math.Round(_ramTotalMb / 1024.0, 1);

        var net = new JsonObject();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            // Only interfaces with a rate from UpdateNet are listed, each with its own rate.
            if (_netRates.TryGetValue(nic.Id, out var rate))
            {
                net[nic.Name] = new JsonObject
                {
                    ["txBps"] = Math.Round(rate.tx),
                    ["rxBps"] = Math.Round(rate.rx)
                };
            }
        }
        // If no interface has a per-interface rate yet, the summed rates are reported under a
        // single "en0" key, so "net" is never empty.
        if (net.Count == 0)
        {
            net["en0"] = new JsonObject { ["txBps"] = Math.Round(_txBps), ["rxBps"] = Math.Round(_rxBps) };
        }

        var discs = new JsonArray();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                var root = drive.RootDirectory.FullName;
                if (root != "/" && !root.StartsWith("/Volumes/") && root.StartsWith("/System/")) continue;
                if (root.StartsWith("/private/")) continue;
                // Volumes smaller than 1 GiB (1,073,741,824 bytes) are left out.
                if (drive.TotalSize < 1_073_741_824L) continue;
                var totalGb = drive.TotalSize / 1024.0 / 1024.0 / 1024.0;
                var freeGb = drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0;
                var usedGb = totalGb - freeGb;
                var usedPct = totalGb > 0 ? 100.0 * usedGb / totalGb : 0;
                // The root volume gets a fixed label; others use the folder name under /Volumes,
                // e.g. "/Volumes/Backup/" becomes "Backup".
                var label = root == "/" ? "Macintosh HD" : root.Replace("/Volumes/", "").TrimEnd('/');
                discs.Add(new JsonObject
                {
                    ["letter"] = label,
                    ["usedPct"] = Math.Round(usedPct, 1),
                    ["usedGb"] = Math.Round(usedGb, 1),
                    ["totalGb"] = Math.Round(totalGb, 1)
                });
            }
        }
        catch { }

        var snapshot = new JsonObject
        {
            ["cpu"] = Math.Round(_cpuPct, 1),
            ["ramPct"] = Math.Round(ramPct, 1),
            ["ramUsedGb"] = ramUsedGb,
            ["ramTotalGb"] = ramTotalGb,
            ["memPressure"] = GetMemoryPressure(),
            ["net"] = net,
            ["discs"] = discs
        };
        // The temperature key appears only once a positive reading has been stored.
        if (_tempC > 0) snapshot["tempCpu"] = Math.Round(_tempC, 1);
        return snapshot;
    }

    /// <summary>
    /// host_processor_info returns, per CPU, four 32-bit tick counters in the order user, system,
    /// idle, nice. Load is the share of non-idle ticks summed over all CPUs since the previous
    /// call.
    /// </summary>
    private static void UpdateCpu()
    {
        try
        {
            var result = host_processor_info(mach_host_self(), PROCESSOR_CPU_LOAD_INFO, out var count, out var cpuInfo, out var cpuInfoCount);
            if (result != 0) return;

            var cpuCount = (int)count;
            var idle = new long[cpuCount];
            var total = new long[cpuCount];

            for (var i = 0; i < cpuCount; i++)
            {
                // Each CPU takes 4 ints of 4 bytes, so CPU i starts at byte i*16; e.g. the idle
                // counter of CPU 1 is at (1*4+2)*4 = 24.
                long user = Marshal.ReadInt32(cpuInfo, i * 4 * 4);
                long sys = Marshal.ReadInt32(cpuInfo, (i * 4 + 1) * 4);
                long idleVal = Marshal.ReadInt32(cpuInfo, (i * 4 + 2) * 4);
                long nice = Marshal.ReadInt32(cpuInfo, (i * 4 + 3) * 4);
                idle[i] = idleVal;
                total[i] = user + nice + sys + idleVal;
            }

            // The buffer is allocated by the kernel in this task's address space; cpuInfoCount
            // counts ints, so the size in bytes is that count times 4.
            vm_deallocate(mach_task_self(), cpuInfo, (nint)(cpuInfoCount * 4u));

            // A change in CPU count discards the old baseline instead of mixing arrays of
            // different lengths. Example: 400 new ticks of which 300 idle gives 100*(400-300)/400
            // = 25 %.
            if (_prevIdle != null && _prevTotal != null && _prevIdle.Length == cpuCount)
            {
                long dIdle = 0, dTotal = 0;
                for (var i = 0; i < cpuCount; i++)
                {
                    dIdle += idle[i] - _prevIdle[i];
                    dTotal += total[i] - _prevTotal[i];
                }
                _cpuPct = dTotal > 0 ? 100.0 * (dTotal - dIdle) / dTotal : 0;
            }

            _prevIdle = idle;
            _prevTotal = total;
        }
        catch { }
    }

    /// <summary>
    /// Maps the kernel's pressure level 1, 2 or 4 to a name; any other output or a failure to run
    /// sysctl reports "normal".
    /// </summary>
    private static string GetMemoryPressure()
    {
        try
        {
            var output = RunCapture("sysctl", "-n kern.memorystatus_vm_pressure_level").Trim();
            return output switch
            {
                "1" => "normal",
                "2" => "warn",
                "4" => "critical",
                _ => "normal"
            };
        }
        catch { return "normal"; }
    }

    /// <summary>
    /// Field order and widths must match the kernel's 64-bit VM statistics record: the fields add
    /// up to 152 bytes, which is the 38 ints passed as HOST_VM_INFO64_COUNT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct VmStatistics64
    {
        public uint free_count;
        public uint active_count;
        public uint inactive_count;
        public uint wire_count;
        public ulong zero_fill_count;
        public ulong reactivations;
        public ulong pageins;
        public ulong pageouts;
        public ulong faults;
        public ulong cow_faults;
        public ulong lookups;
        public ulong hits;
        public ulong purges;
        public uint purgeable_count;
        public uint speculative_count;
        public ulong decompressions;
        public ulong compressions;
        public ulong swapins;
        public ulong swapouts;
        public uint compressor_page_count;
        public uint throttled_count;
        public uint external_page_count;
        public uint internal_page_count;
        public ulong total_uncompressed_pages_in_compressor;
    }

    private static void UpdateRam()
    {
        try
        {
            // The total is read once, as bytes, e.g. 17179869184 bytes gives 16384 MB; while it
            // stays zero every call retries.
            if (_ramTotalMb == 0 && long.TryParse(RunCapture("sysctl", "-n hw.memsize").Trim(), out var memsize))
            {
                _ramTotalMb = memsize / 1024 / 1024;
            }

            var hostPort = mach_host_self();
            var count = HOST_VM_INFO64_COUNT;
            var buf = Marshal.AllocHGlobal(Marshal.SizeOf<VmStatistics64>());
            try
            {
                if (host_statistics64(hostPort, HOST_VM_INFO64, buf, ref count) == 0)
                {
                    var stats = Marshal.PtrToStructure<VmStatistics64>(buf);
                    var pageSize = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? 16384L : 4096L;
                    // Used memory is internal plus wired pages. The sum is widened to ulong before
                    // adding so two large uint counts cannot wrap; e.g. 500000 pages of 16384
                    // bytes is about 7812 MB.
                    _ramUsedMb = (long)((ulong)stats.internal_page_count + stats.wire_count) * pageSize / 1024 / 1024;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        catch { }
    }

    private static void UpdateNet()
    {
        try
        {
            var now = DateTime.UtcNow;
            var elapsed = (now - _prevNetTime).TotalSeconds;
            // Calls closer than half a second apart are skipped, which keeps the divisor away from
            // tiny values; the first call measures from when the class was initialised.
            if (elapsed < 0.5) return;

            _prevNetTime = now;

            long totalRx = 0, totalTx = 0;
            long prevRx = 0, prevTx = 0;

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var stats = nic.GetIPv4Statistics();
                var rx = stats.BytesReceived;
                var tx = stats.BytesSent;

                // An interface seen for the first time only sets its baseline; it counts from the
                // next call on.
                if (_prevNet.TryGetValue(nic.Id, out var prev))
                {
                    totalRx += rx;
                    totalTx += tx;
                    prevRx += prev.rx;
                    prevTx += prev.tx;
                    // Negative deltas, such as after a counter reset, are clamped to zero.
                    // Example: 1,000,000 to 1,500,000 bytes over 2 s gives 250,000 B/s.
                    _netRates[nic.Id] = (Math.Max(0, (rx - prev.rx) / elapsed), Math.Max(0, (tx - prev.tx) / elapsed));
                }
                _prevNet[nic.Id] = (rx, tx);
            }

            // Totals only include interfaces that already had a baseline, so a newly appearing
            // interface does not add its whole byte count as one burst.
            _rxBps = Math.Max(0, (totalRx - prevRx) / elapsed);
            _txBps = Math.Max(0, (totalTx - prevTx) / elapsed);
        }
        catch { }
    }

    private static void UpdateTemp()
    {
        // The timestamp is set before the task starts, so at most one powermetrics run is launched
        // per 10 seconds even if it is still running.
        if ((DateTime.UtcNow - _lastTempTime).TotalSeconds < 10) return;
        _lastTempTime = DateTime.UtcNow;

        Task.Run(() =>
        {
            try
            {
                var psi = new ProcessStartInfo("powermetrics", "--samplers smc -n 1 --show-process-energy -i 500")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };
                using var proc = Process.Start(psi);
                if (proc == null) return;
                // Waits at most 3 seconds, then reads whatever output is available.
                proc.WaitForExit(3000);
                var output = proc.StandardOutput.ReadToEnd();
                var match = System.Text.RegularExpressions.Regex.Match(output, @"CPU die temperature:\s+([\d.]+)");
                // Parsing uses the invariant culture so the decimal point is read the same on
                // every locale; if no match is found, the previous temperature is kept.
                if (match.Success && double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var temp))
                {
                    _tempC = temp;
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Returns the free-space percentage per fixed, ready drive keyed by root path, e.g. 250 GB
    /// free of 1000 GB gives 25.0.
    /// </summary>
    private static JsonObject GetDiskFreePct()
    {
        var discs = new JsonObject();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                var pct = drive.TotalSize > 0 ? 100.0 * drive.AvailableFreeSpace / drive.TotalSize : 0;
                discs[drive.RootDirectory.FullName] = Math.Round(pct, 1);
            }
        }
        catch { }
        return discs;
    }

    /// <summary>
    /// Reads standard output until the process closes it, with no timeout; a failed start throws,
    /// and the callers catch it.
    /// </summary>
    private static string RunCapture(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, UseShellExecute = false };
        using var proc = Process.Start(psi)!;
        return proc.StandardOutput.ReadToEnd();
    }
}

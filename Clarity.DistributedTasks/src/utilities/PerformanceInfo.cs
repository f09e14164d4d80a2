/*
 * Reports memory, processor and network facts about the local machine, on Windows and on systems
 * with /proc. Both memory getters share memory, which first calls GlobalMemoryStatusEx. If the
 * kernel32 library or its entry point is missing, or the call fails, it reads /proc/meminfo
 * instead; results are whole MiB, or -1. GetProcessorMemoryConsumption combines the two getters
 * into a percentage of memory in use.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace utilities
{
    /// <summary>
    /// Memory, processor and address facts about this machine. Memory figures are -1 when the
    /// system can't tell them.
    /// </summary>
    public static class PerformanceInfo
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class MemoryStatusEx
        {
            /// <summary>
            /// Has to hold the structure's size before the call, since the API checks it; a class
            /// is used so that the buffer is passed by reference and filled in.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx lpBuffer);

        public static long GetTotalMemoryInMiB()
        {
            return memory(true);
        }

        public static long GetPhysicalAvailableMemoryInMiB()
        {
            return memory(false);
        }

        /// <summary>Share of physical memory in use, in percent.</summary>
        public static int GetProcessorMemoryConsumption()
        {
            double total = GetTotalMemoryInMiB();
            double available = GetPhysicalAvailableMemoryInMiB();
            if (total <= 0 || available < 0)
                return 0;
            // Example: total 16384 and available 4096 give 100 - 25 = 75. A -1 from either getter
            // returns 0 instead.
            return (int)(100 - available / total * 100);
        }

        public static string GetIPAddress()
        {
            try
            {
                // Picks the first non-loopback IPv4 address; gives an empty string when there is
                // none or when the lookup throws a SocketException.
                return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString() ?? "";
            }
            catch (SocketException)
            {
                return "";
            }
        }

        public static string GetCPUInfo()
        {
            var cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            // Without the Windows variable, takes the text after the first colon of the first
            // "model name" line. If neither source gives a value, the result is only " (8 logical
            // processors)".
            if (string.IsNullOrEmpty(cpu) && File.Exists("/proc/cpuinfo"))
                cpu = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(new[] { ':' }, 2).Last().Trim();
            return $"{cpu} ({Environment.ProcessorCount} logical processors)";
        }

        public static string BytesToString(long byteCount)
        {
            return Clarity.SysUtils.Formatting.BytesToString(byteCount);
        }

        // Windows tells it through GlobalMemoryStatusEx, other systems through /proc/meminfo
        private static long memory(bool total)
        {
            try
            {
                var status = new MemoryStatusEx();
                if (GlobalMemoryStatusEx(status))
                    return (long)((total ? status.ullTotalPhys : status.ullAvailPhys) / (1024 * 1024));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }

            if (!File.Exists("/proc/meminfo"))
                return -1;
            var key = total ? "MemTotal:" : "MemAvailable:";
            var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith(key));
            // /proc/meminfo counts in kB: "MemTotal:  16384000 kB" gives 16000 MiB. A missing key
            // or an unreadable number gives -1.
            return line != null && long.TryParse(line.Substring(key.Length).Trim().Split(' ')[0], out var kb) ? kb / 1024 : -1;
        }
    }
}

/*
 * Gathers machine facts for status text: per-drive free space, a virtual-machine check and video
 * adapter names from WMI queries, memory figures in MiB from PerformanceInfo, and free space on
 * the temp folder's drive. Each method stands alone and shares no state. The drive methods turn
 * failures into text or -1, while the WMI methods have no catch and let exceptions reach the
 * caller.
 */
using Clarity.SysUtils;
using utilities;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;

namespace ClarityTaskService
{
    public class MachineInfoCollector
    {
        /// <summary>
        /// Builds a heading and then one line per drive. When skipNetworkDriveQuery is true,
        /// network drives are left out entirely and none of their properties are read.
        /// </summary>
        internal static string GetDiskDrives(bool skipNetworkDriveQuery)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.AppendLine("Retrieving logical drives available:");
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    if (drive.DriveType == DriveType.Network)
                    {
                        if (skipNetworkDriveQuery)
                            continue;
                        string freeSpaceTxt = "";
                        // Reading free space can throw, for example on a drive that is not ready.
                        // The empty catch leaves the text empty, so the line is written without
                        // its free-space part.
                        try
                        {
                            freeSpaceTxt = drive.AvailableFreeSpace.ToString("N0");
                        }
                        catch
                        {
                        }
                        // A network drive that is not ready gets a NOT READY line, and this check
                        // runs after the free-space attempt.
                        if (!drive.IsReady)
                        {
                            sb.AppendLine(" =>" + drive.Name + " ==> NOT READY!");
                            continue;
                        }
                        // Example line: " =>Z:\ Network: Free Space: 1,234,567", with N0 grouping
                        // done under the current culture.
                        sb.AppendLine(" =>" + drive.Name + " " + drive.DriveType.ToString() + (string.IsNullOrEmpty(freeSpaceTxt) ? "" : ": Free Space: " + freeSpaceTxt));
                    }
                    else
                    {
                        // Local drives get no ready check; an unreadable one still gets a line,
                        // only without free space.
                        string freeSpaceTxt = "";
                        try
                        {
                            freeSpaceTxt = drive.AvailableFreeSpace.ToString("N0");
                        }
                        catch
                        {

                        }
                        sb.AppendLine(" =>" + drive.Name + " " + drive.DriveType.ToString() + (string.IsNullOrEmpty(freeSpaceTxt) ? "" : ": Free Space: " + freeSpaceTxt));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from GetDrives or from a drive property is appended after the lines
                // already built, so partial output is kept.
                sb.AppendLine("Exception retrieving logical drives available: " + ex.GetType().Name + ": " + ex.Message);
            }
            if (sb.Length == 0)
                return "Unable to output the drive space for this task server.";
            return sb.ToString();
        }

        /// <summary>
        /// Returns true as soon as any computer-system entry matches one of three signatures: the
        /// lowercased manufacturer equals the first literal and the uppercased model contains
        /// VIRTUAL, the manufacturer contains the second literal, or the model equals the last
        /// literal exactly with its case.
        /// </summary>
        public static bool IsVM()
        {
            using (var searcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystem"))
            using (var items = searcher.Get())
            {
                foreach (var item in items)
                {
                    string manufacturer = item["Manufacturer"].ToString().ToLower();
                    if ((manufacturer == "microsoft corporation" && item["Model"].ToString().ToUpperInvariant().Contains("VIRTUAL"))
                        || manufacturer.Contains("vmware") || item["Model"].ToString() == "VirtualBox")
                        return true;
                }
            }
            return false;
        }

        public static string GetGraphicCard()
        {
            string result = "";
            using (var searcher = new ManagementObjectSearcher("select * from Win32_VideoController"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    // Each adapter name is followed by " - " and a newline, so two adapters give
                    // "A - \nB - \n"; a null name adds only the separator.
                    result = result + obj["Name"]?.ToString() + " - " + Environment.NewLine;
                }
            }
            return result;
        }

        public static double GetMemoryUsed()
        {
            // Used memory is total minus available physical memory, for example 16384 - 6000 =
            // 10384 MiB.
            double ramUsed = (double)PerformanceInfo.GetTotalMemoryInMiB() - (double)PerformanceInfo.GetPhysicalAvailableMemoryInMiB();
            return ramUsed;
        }
        
        public static double GetTotalMemory()
        {
            return PerformanceInfo.GetTotalMemoryInMiB();
        }

        // Free bytes on the drive of the temp folder; -1 when the drive can't be read.
        public static long GetFreeDiskSpaceOnTempDrive()
        {
            try
            {
                // The root of the temp path, such as C:\, selects the drive whose free bytes are
                // returned.
                return new DriveInfo(Path.GetPathRoot(Path.GetTempPath())).AvailableFreeSpace;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
    
}

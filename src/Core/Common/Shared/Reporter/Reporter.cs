using System;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.Devices;

namespace Kiwi.Client.Common.Shared.Reporter
{
    /// <summary>
    /// Makes hardware reports of this machine from what the framework tells.
    /// </summary>
    public class Reporter
    {
        public Report CreateReport()
        {
            var computer = new ComputerInfo();
            return new Report
            {
                MachineName = Environment.MachineName,
                OperatingSystem = Environment.OSVersion.ToString(),
                ProcessorCount = Environment.ProcessorCount,
                TotalMemory = computer.TotalPhysicalMemory,
                AvailableMemory = computer.AvailablePhysicalMemory,
                Drives = DriveInfo.GetDrives()
                    .Where(d => d.IsReady)
                    .Select(d => new DriveReport { Name = d.Name, TotalSize = d.TotalSize, FreeSpace = d.AvailableFreeSpace })
                    .ToList()
            };
        }
    }
}

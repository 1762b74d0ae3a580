using System.Collections.Generic;

namespace Kiwi.Client.Common.Shared.Reporter
{
    /// <summary>
    /// A hardware report of this machine.
    /// </summary>
    public class Report
    {
        public string MachineName { get; set; }
        public string OperatingSystem { get; set; }
        public int ProcessorCount { get; set; }
        public ulong TotalMemory { get; set; }
        public ulong AvailableMemory { get; set; }
        public List<DriveReport> Drives { get; set; } = new List<DriveReport>();
    }

    public class DriveReport
    {
        public string Name { get; set; }
        public long TotalSize { get; set; }
        public long FreeSpace { get; set; }
    }
}

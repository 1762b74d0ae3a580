using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using Kiwi.Client.Common.Interfaces;

namespace Kiwi.Client.Common
{
    public static class ProcessExtension
    {
        /// <summary>
        /// The process that started this one, or null when it is gone or cannot be found.
        /// </summary>
        public static Process GetParent(this Process process)
        {
            try
            {
                return Process.GetProcessById(Environment.OSVersion.Platform == PlatformID.Win32NT ? WindowsParentId(process) : ProcParentId(process));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// /proc/PID/stat reads "PID (NAME) STATE PPID ...", where NAME may hold spaces and brackets.
        /// </summary>
        private static int ProcParentId(Process process)
        {
            var stat = File.ReadAllText("/proc/" + process.Id + "/stat");
            return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
        }

        private static int WindowsParentId(Process process)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = " + process.Id))
            using (var results = searcher.Get())
                return (int)(uint)results.Cast<ManagementObject>().First()["ParentProcessId"];
        }

        /// <summary>
        /// Kills every process that this one started.
        /// </summary>
        public static void KillChildren(this Process process, INiceLogger logger)
        {
            throw new NotImplementedException("Issue 11: start-up upkeep");
        }
    }
}

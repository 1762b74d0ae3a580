using System;
using System.Collections.Generic;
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
        /// Kills every process that this one started (and the processes those started).
        /// </summary>
        public static void KillChildren(this Process process, INiceLogger logger)
        {
            foreach (var childId in GetChildIds(process.Id))
            {
                try
                {
                    using (var child = Process.GetProcessById(childId))
                    {
                        child.KillChildren(logger);
                        logger?.Info(typeof(ProcessExtension), $"Ukoncuji podproces {child.Id} ({child.ProcessName}).");
                        child.Kill();
                    }
                }
                catch (Exception e)
                {
                    logger?.Warning(typeof(ProcessExtension), e, $"Podproces {childId} se nepodarilo ukoncit.");
                }
            }
        }

        private static List<int> GetChildIds(int parentId)
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT ? GetChildIdsWmi(parentId) : GetChildIdsProc(parentId);
        }

        private static List<int> GetChildIdsWmi(int parentId)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT ProcessId FROM Win32_Process WHERE ParentProcessId=" + parentId))
            using (var results = searcher.Get())
            {
                return results.Cast<ManagementObject>().Select(mo => (int)(uint)mo["ProcessId"]).ToList();
            }
        }

        /// <summary>
        /// Linux (Mono): the parent of each process is the 4th field of /proc/PID/stat, after the name in parentheses.
        /// </summary>
        private static List<int> GetChildIdsProc(int parentId)
        {
            var children = new List<int>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out var pid))
                    continue;
                try
                {
                    var stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    if (int.Parse(fields[1]) == parentId)
                        children.Add(pid);
                }
                catch (Exception)
                {
                    // proces mezitim skoncil
                }
            }
            return children;
        }
    }
}

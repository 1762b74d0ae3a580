using System;
using System.Diagnostics;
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
            throw new NotImplementedException("Issue 5: helper programs");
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

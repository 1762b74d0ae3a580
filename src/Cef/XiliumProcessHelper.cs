using System;
using Kiwi.Client.Common.Interfaces;
using Kiwi.Client.Common.Types.Modern;

namespace Kiwi.Client.Cef
{
    /// <summary>
    /// Runs the browser engine's dedicated process, and knows where its cache lies.
    /// </summary>
    public static class XiliumProcessHelper
    {
        public static int StartXiliumDedicated(string[] args, INiceLogger logger)
        {
            throw new NotImplementedException("Issue 5: helper programs");
        }

        public static FilePath GetCachePath(INiceLogger logger)
        {
            throw new NotImplementedException("Issue 5: helper programs");
        }
    }
}

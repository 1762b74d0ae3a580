using Kiwi.Client.Common.Interfaces;

namespace Kiwi.Client.Common.Utils
{
    /// <summary>
    /// Keeps the logger that crash dumps are reported through.
    /// </summary>
    public static class DumpCreator
    {
        public static INiceLogger Logger { get; private set; }

        public static void SetLogger(INiceLogger logger)
        {
            Logger = logger;
        }
    }
}

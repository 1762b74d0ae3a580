using Kiwi.Client.Common.Interfaces;
using Kiwi.Client.Common.Utils;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
// ReSharper disable CheckNamespace

namespace Kiwi.Client.Client
{
    public class LoggerManager
    {
        private static readonly object INSTANCE_LOCK = new object();
        private static LoggerManager _instance;

        public static LoggerManager Instance
        {
            get { lock (INSTANCE_LOCK) { return _instance ?? (_instance = new LoggerManager()); } }
        }

        public ILogger Logger { get; private set; }

        private LoggerManager()
        {
        }

        public void SetLogger(ILogger logger)
        {
            DumpCreator.SetLogger((INiceLogger)logger);
            Logger = logger;
        }

        public void UnloadLogger()
        {
            DumpCreator.SetLogger(null);
            Logger = null;
        }
    }
}

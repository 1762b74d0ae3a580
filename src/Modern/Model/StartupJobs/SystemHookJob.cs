/*
 * Installs system hooks through CbtProvider at startup and releases them at shutdown, logging each
 * outcome. Startup returns false if Initialize returns false or throws, and the exception is
 * logged as fatal.
 */
using System;
using Kiwi.Client.Client;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modern.SystemHooks;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    public class SystemHookJob : IStartupJob
    {
        public bool Startup()
        {
            try
            {
                if (!CbtProvider.Initialize())
                {
                    LoggerManager.Instance.Logger?.LogClientMsg(this, LogCriteria.Type.Error, "Selhala aktivace systemovych hooku.");
                    return false;
                }
            }
            catch (Exception exception)
            {
                LoggerManager.Instance.Logger?.LogClientMsg(this, LogCriteria.Type.Fatal, exception);
                return false;
            }

            LoggerManager.Instance.Logger?.LogClientMsg(this, LogCriteria.Type.Common, "Systemove hooky aktivovany.");
            return true;
        }

        public void Shutdown()
        {
            // Uninitialize is called even if Startup failed. The release message is logged after
            // any failure message as well.
            if (!CbtProvider.Uninitialize())
            {
                LoggerManager.Instance.Logger?.LogClientMsg(this, LogCriteria.Type.Error, "Selhalo uvolneni systemovych hooku.");
            }

            LoggerManager.Instance.Logger?.LogClientMsg(this, LogCriteria.Type.Common, "Systemove hooky uvolneny.");
        }
    }
}

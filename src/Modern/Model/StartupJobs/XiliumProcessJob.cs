/*
 * A startup job whose Startup returns true and whose Shutdown does nothing. It defines
 * SuicidalFuse, a one-shot countdown that, if it runs out, logs an error, passes the current
 * process to ProcessExtension.KillChildren and then kills the current process. Unlock(timeout)
 * creates the fuse already running, Lock pauses it and Unlock starts it again.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using Kiwi.Client.Client;
using Kiwi.Client.Common;
using Kiwi.Client.Common.Attributes;
using Kiwi.Client.Common.Attributes.Enums;
using Kiwi.Client.Common.Interfaces;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Modern.Model.Interfaces;
using Timer = System.Timers.Timer;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    class XiliumProcessJob : IStartupJob
    {
        /// <summary>
        /// Represents countdown timer that kills itself if time elapsed.
        /// </summary>
        internal class SuicidalFuse
        {
            private readonly Timer _countdown;

            private SuicidalFuse(TimeSpan timeout, bool isUnlocked)
            {
                // The interval is in milliseconds, so a 30 s timeout gives 30000. AutoReset false
                // means the timer fires at most once per enabling, and Enabled decides whether
                // counting starts at once.
                this._countdown = new Timer(timeout.TotalMilliseconds) { Enabled = isUnlocked, AutoReset = false };
                // Elapsed is raised on a thread-pool thread, so the kill does not depend on the UI
                // thread being responsive.
                this._countdown.Elapsed += (s, e) => Suicide();
            }

            public static SuicidalFuse Unlock(TimeSpan timeout)
            {
                return new SuicidalFuse(timeout, true);
            }

            public void Lock()
            {
                this._countdown.Enabled = false;
            }

            public void Unlock()
            {
                this._countdown.Enabled = true;
            }

            private void Suicide()
            {
                LoggerManager.Instance.Logger?.LogClientMsg(this, LogCriteria.Type.Error, "Nepodarilo se ukoncit vsechny CEF prohlizece. Suicide!");
                // Runs before Kill, since nothing can execute after the process kills itself.
                ProcessExtension.KillChildren(Process.GetCurrentProcess(), LoggerManager.Instance.Logger);
                Process.GetCurrentProcess().Kill();
            }
        }

        private readonly TimeSpan _maxTimeout = TimeSpan.FromSeconds(30);

        #region Implementation of IStartupJob

        public bool Startup()
        {
            return true;
        }

        [ThreadSafetyAttribute(SafetyKind.WriteSafe)]
        public void Shutdown()
        {
        }

        #endregion
    }
}

/*
 * Startup job whose Startup always reports success and whose Shutdown does nothing.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Kiwi.Client.Client;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    internal class HwKeyCheckJob : IStartupJob
    {
        public bool Startup()
        {
            return true;
        }

        public void Shutdown()
        {
        }

    }
}

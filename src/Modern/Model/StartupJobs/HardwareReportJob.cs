/*
 * Sends a hardware report through HwReporter after the player window becomes ready or settings
 * arrive. Both event streams are merged and throttled, so a burst of events produces one report,
 * HWR_DELAY seconds after the last event. Before each new report, the token of the previous one is
 * cancelled. Shutdown disposes the subscription first and then cancels any report still running.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Kiwi.Client.Client;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    internal class HardwareReportJob : IStartupJob
    {
        private readonly HwReporter _reporter = new HwReporter();

        /// <summary>
        /// This is the quiet period for Throttle, in seconds. An event is passed on only if no
        /// other event follows within this time.
        /// </summary>
        private const int HWR_DELAY = 15;

        private CancellationTokenSource _reporterCancellationTokenSource;
        private Task _reporterTask;
        private IDisposable _eventsDisp;

        public bool Startup()
        {
            var playerWindowReadyObservable = EventBus.Instance.AsObservable<PlayerWindowReadyEvent>(SubscribingModules.All)
                                                      .ObserveOn(Scheduler.Default);
            var settingsReceivedObservable = EventBus.Instance.AsObservable<SettingsReceivedEvent>(SubscribingModules.All)
                                                      .ObserveOn(Scheduler.Default);

            _eventsDisp = Observable
                    .Merge<BaseEvent>(playerWindowReadyObservable, settingsReceivedObservable)
                    .Throttle(TimeSpan.FromSeconds(HWR_DELAY))
                    .Subscribe(e =>
                    {
                        // Only the previous report's token is cancelled here. The previous task is
                        // replaced without being awaited.
                        if (_reporterTask != null)
                        {
                            CancelReporterTask();
                        }

                        _reporterCancellationTokenSource = new CancellationTokenSource();
                        _reporterTask = _reporter.SendHwReportAsync(_reporterCancellationTokenSource.Token);
                    });

            return true;
        }

        public void Shutdown()
        {
            // Disposing the subscription first prevents a new report from being started while the
            // current one is cancelled.
            _eventsDisp?.Dispose();
            CancelReporterTask();
        }

        private void CancelReporterTask()
        {
            // The null-conditional calls make this a no-op when no report has started, or after an
            // earlier cancel set the source to null.
            _reporterCancellationTokenSource?.Cancel();
            _reporterCancellationTokenSource?.Dispose();
            _reporterCancellationTokenSource = null;
        }
    }
}

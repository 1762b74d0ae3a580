/*
 * Checks that the local clock is not far behind the creation time of the complete settings, and
 * tries to repair it if it is. On a bad clock, Process starts two background tasks and then blocks
 * on a modal dialog. The first task polls every second until the clock is acceptable. The second
 * fetches network time and sets the local clock. Either task closes the shared dialog when it
 * succeeds. Once the dialog closes, Process cancels both tasks and reports success if the clock
 * now passes the check or the fix succeeded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Kiwi.Client.Client;
using Kiwi.Client.Common.Shared.TimeServices;
using static Kiwi.Client.Configuration.Types.Log.LogCriteria;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modern.View;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;
using Type = Kiwi.Client.Configuration.Types.Log.LogCriteria.Type;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    internal class ComputerTimeCheckJob : ICompleteSettingsSensitiveStartupJob
    {
        /// <summary>
        /// Settings may be stamped up to one day after local now. For example, created at 12:00 on
        /// day 2 with local now at 11:00 on day 1 gives a limit of 11:00 on day 2, which is earlier
        /// than the stamp, so the check fails.
        /// </summary>
        private static readonly TimeSpan TOLERANCE = TimeSpan.FromDays(1);
        /// <summary>
        /// Differences between network and local time below this value are left uncorrected.
        /// </summary>
        private static readonly TimeSpan NIST_TOLERANCE = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Wait between failed network-time fetches.
        /// </summary>
        private static readonly TimeSpan NIST_DELAY = TimeSpan.FromMilliseconds(10000);
        private static readonly TimeSpan OBSERVATION_DELAY = TimeSpan.FromMilliseconds(1000);

        /// <summary>
        /// Set on the UI thread while the dialog is open and reset to null by its Closed handler;
        /// background tasks read it to close the dialog.
        /// </summary>
        private Window _dialog;

        public bool Startup()
        {
            return true;
        }

        public void Shutdown()
        {
        }

        public bool Process(SettingsComplete settings)
        {
            DateTime createTime = settings.Info.Created;

            if (IsLocalTimeCorrect(createTime))
                return true;

            Client.LoggerManager.Instance.Logger?.LogClientMsg(this, Type.Warning, $"Systemovy cas je zasadne posunuty do minulosti. Rozdil je {DateTime.Now - createTime}. Nelze pokracovat.");

            var cancelObservationTokenSource = new CancellationTokenSource();

            // The task is not awaited. It ends when the clock passes the check or when its token
            // is cancelled after the dialog closes.
            ObserveTimeCorrectionAsync(createTime, cancelObservationTokenSource.Token);

            var cancelFixingTokenSource = new CancellationTokenSource();
            var fixingTask = TryFixLocalTimeAsync(cancelFixingTokenSource.Token);

            EventBus.Instance.SendEvent("client", "client", "1", new LoadingInteruptedEvent());

            // This blocks until the dialog closes, whether the user closes it or one of the
            // background tasks does. If Application.Current is null, no dialog appears and
            // execution continues at once.
            ShowLocalTimeProblemDialog();

            cancelObservationTokenSource.Cancel();
            cancelFixingTokenSource.Cancel();

            // Result waits for the fixing task. That task only sees cancellation between attempts,
            // so this can wait out a network fetch or a ten-second sleep in progress.
            return IsLocalTimeCorrect(createTime) || fixingTask.Result;
        }

        private static bool IsLocalTimeCorrect(DateTime settingsCreatedTime)
        {
            return settingsCreatedTime <= DateTime.Now + TOLERANCE;
        }

        private Task<bool> TryFixLocalTimeAsync(CancellationToken fixCancelToken)
        {
            Client.LoggerManager.Instance.Logger?.LogClientMsg(this, Type.Std, "Spoustim ulohu, ktera sleduje korekci casu.");

            // The token is passed both as the state object, which is cast back inside the
            // delegate, and as the cancellation token of StartNew.
            return Task.Factory.StartNew(token =>
            {
                var success = TryFixLocalTimeImpl((CancellationToken) token);

                if (success)
                    CloseLocalTimeProblemDialog();

                return success;

            }, fixCancelToken, fixCancelToken);
        }

        private bool TryFixLocalTimeImpl(CancellationToken cancelToken)
        {
            // Only a failed fetch repeats the loop. Every successful fetch ends it with a return,
            // whether or not the clock was corrected.
            while (!cancelToken.IsCancellationRequested)
            {
                var logger = Client.LoggerManager.Instance.Logger;
                var serverTimeUtc = SimpleTimeServices.Network.TryFetchTime(logger);

                if (!serverTimeUtc.HasValue)
                {
                    logger?.LogClientMsg(this, Type.Err, "Nepodarilo se nacist cas z internetu. Zkusim to znovu pozdeji.");

                    Thread.Sleep(NIST_DELAY);
                }
                else if (cancelToken.IsCancellationRequested)
                    return false;
                else
                {
                    // A positive delta means the local clock is ahead. For example, local 10:00:40
                    // against server 10:00:00 gives 40 s, which is not under 30 s, so the clock is
                    // set.
                    TimeSpan delta = DateTime.UtcNow - serverTimeUtc.Value;

                    if (delta.Duration() < NIST_TOLERANCE)
                    {
                        logger?.LogClientMsg(this, Type.Std, $"Odchylka lokalniho casu vuci internetovemu je pouze {delta}. Nebudu korigovat.");

                        return true;
                    }

                    logger?.LogClientMsg(this, Type.Std, $"Rozdil lokalnich a internetovych hodin je {delta}. Budu korigovat.");

                    // Setting the clock is attempted once. A failure returns false, and the dialog
                    // stays open for the user.
                    if (!SimpleTimeServices.Local.TrySetTime(serverTimeUtc.Value, logger))
                    {
                        logger?.LogClientMsg(this, Type.Err, "Nepodarilo se nastavit lokalni cas. Nebudu to zkouset znovu.");

                        return false;
                    }

                    logger?.LogClientMsg(this, Type.Std, $"Korekce provedena. Rozdil lokalnich a internetovych hodin je {DateTime.UtcNow - serverTimeUtc}.");

                    return true;
                }
            }

            return false;
        }

        private Task ObserveTimeCorrectionAsync(DateTime settingsCreatedTime, CancellationToken observationCancelToken)
        {
            Client.LoggerManager.Instance.Logger?.LogClientMsg(this, Type.Std, "Spoustim ulohu, ktera sleduje korekci casu.");

            return Task.Factory.StartNew(token => CheckCorrection(settingsCreatedTime, (CancellationToken) token), observationCancelToken, observationCancelToken);
        }

        private void CheckCorrection(DateTime settingsCreatedTime, CancellationToken cancelToken)
        {
            while (!cancelToken.IsCancellationRequested)
            {
                if (IsLocalTimeCorrect(settingsCreatedTime))
                {
                    CloseLocalTimeProblemDialog();
                    return;
                }

                // Polls the clock once per second.
                Thread.Sleep(OBSERVATION_DELAY);
            }
        }

        private void CloseLocalTimeProblemDialog()
        {
            // Close is invoked on the dialog's own dispatcher because callers are background
            // tasks; with no open dialog nothing happens.
            _dialog?.Dispatcher?.Invoke(new Action(() => { _dialog?.Close(); }));
        }

        private void ShowLocalTimeProblemDialog()
        {
            // Prevents a second dialog while one is already open.
            if (_dialog != null)
                return;

            System.Windows.Application.Current?.Dispatcher?.Invoke(
                new Action(() =>
                {
                    Client.LoggerManager.Instance.Logger?.LogClientMsg(this, Type.Std, "Zobrazuji informativni dialog o spatnem nastaveni casu.");

                    _dialog = new LocalTimeProblemWindow();
                    // Clears the field on close, so later close attempts from the other task do
                    // nothing.
                    _dialog.Closed += (s, e) => _dialog = null;
                    _dialog.ShowDialog();
                }));
        }
    }
}

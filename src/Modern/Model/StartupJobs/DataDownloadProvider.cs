/*
 * Supplies a Medium for each request, either by wrapping a local file URI directly or by
 * downloading the item into the MediaCache folder through DownloadManager. A lock allows only one
 * request at a time, and each caller blocks until its download task completes. Download states go
 * to the caller's subject and, when a Ui exists, into the nested Ui class. Ui counts queued and
 * finished tasks, shows a WPF progress window and closes it a few seconds after a finished state
 * unless new progress arrives first. Shutdown makes every later request return null and closes the
 * window.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Kiwi.Client.Client;
using Kiwi.Client.Common.Interfaces;
using Kiwi.Client.Common.Utils;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Enums.Paths;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.View;
using Kiwi.Client.Modern.ViewModel;
using Shared = Kiwi.Client.Common.Shared.Networking;
using Medium = Kiwi.Client.Modules.Interfaces.Base.Types.Medium;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    /// <summary>
    /// Download provider supplies PDM with Media. Actually PDM often asks for particular Medium in his plan and provider => either downloads it from internet (utilizes DownloadManager) or uses cache (= results from last run) or local files (already autoloaded Medium collection).
    /// We need to shutdown Providers - to except not needed downloads (from abort tasks).
    /// </summary>
    internal class DataDownloadProvider
    {
        /// <summary>
        /// Once set, this flag is never cleared, so the provider refuses requests for the rest of
        /// its life.
        /// </summary>
        private bool _isShutdown;

        private class Ui
        {
            private const int WINDOW_CLOSE_DELAY = 4000; // 4s
            /// <summary>
            /// _totalTasks only grows until CloseWindow resets both counters. The gap between the
            /// two counters is the number of tasks already finished in the current batch.
            /// </summary>
            private int _totalTasks, _waitingTasks; // interlocked
            private bool _windowShown;
            private Delayed _delayedClose;
            private System.Windows.Window _progressWindow;
            private readonly DownloadProgressWindowViewModel _progressWindowDataContext = new DownloadProgressWindowViewModel();

            /// <summary>
            /// The two counters are raised together, so a new task enlarges the total and the
            /// waiting count in the same step.
            /// </summary>
            public void TaskQueued(MediumSettings ml)
            {
                Interlocked.Increment(ref _waitingTasks);
                Interlocked.Increment(ref _totalTasks);
            }

            public void TaskFinished(MediumSettings ml)
            {
                Interlocked.Decrement(ref _waitingTasks);
            }

            /// <summary>
            /// Close GUI
            /// </summary>
            internal void CloseWindow()
            {
                // This runs when the delay expires and on Shutdown. The flag makes a second call
                // do nothing.
                if (!_windowShown)
                    return;
                _windowShown = false;
                // Resetting the counters starts the next batch of downloads from zero, so the
                // percentages do not carry over from the previous window.
                _totalTasks = _waitingTasks = 0;
                _delayedClose?.Abort();
                var copy = _progressWindow;
                _progressWindow = null;
                // The field is cleared before the dispatcher call, so a ShowWindow arriving
                // meanwhile builds a fresh window instead of reusing the closing one.
                copy?.Dispatcher.Invoke(new Action(copy.Close));
            }

            /// <summary>
            /// Feed UI with actual progress data
            /// </summary>
            internal void DownloadProgress(MediumSettings ml, Shared.DownloadState o)
            {
                ShowWindow();
                // model tasky. first - if not finished => what of whole; second => percent of tasks finished
                var itemPartPerTaskLen = 1 / (double)_totalTasks;
                var taskPart = (o.IsFinished ? 1 : (o.PercentDone ?? 0) / 100) * itemPartPerTaskLen;
                var tasksFinished = _totalTasks - _waitingTasks;

                _progressWindowDataContext.MediumName = ml?.Name;
                _progressWindowDataContext.PercentDone = (itemPartPerTaskLen * tasksFinished + taskPart) * 100;
                _progressWindowDataContext.TimeRemaining = o.PredictedRemainingTime;
                _progressWindowDataContext.TasksDone = tasksFinished;
                _progressWindowDataContext.TasksWaiting = _waitingTasks;

                // A finished state only schedules the close. Progress from the next task calls
                // ShowWindow first, which aborts that pending close.
                if (o.IsFinished)
                {
                    CloseWindowDelayed();
                }
            }

            private void ShowWindow()
            {
                // Any new progress cancels a pending delayed close, so the window stays open
                // across back-to-back downloads.
                _delayedClose?.Abort();

                if (_windowShown)
                    return;
                _windowShown = true;

                if (_progressWindow == null)
                {
                    // The window is created on the application's dispatcher. When there is no WPF
                    // application, it stays null and nothing is shown, although _windowShown is
                    // still set.
                    System.Windows.Application.Current?.Dispatcher.Invoke(new Action(() =>
                    {
                        _progressWindow = new DownloadProgressWindow();
                        _progressWindow.DataContext = _progressWindowDataContext;
                    }));
                }

                _progressWindow?.Dispatcher.Invoke(new Action(() =>
                {
                    _progressWindow?.Show();
                }));
            }

            private void CloseWindowDelayed()
            {
                _delayedClose?.Abort();
                // Any earlier timer is aborted first, so only the latest finished state decides
                // when the window closes.
                _delayedClose = Delayed.Do(CloseWindow, WINDOW_CLOSE_DELAY);
            }
        }

        /// <summary>
        /// Because all requests take this lock, downloads run strictly one after another and
        /// concurrent callers wait their turn.
        /// </summary>
        private readonly object _onlyOneDownloadAtTime = new object();
        // Mono has no WPF: there the progress window is not made.
        private readonly Ui _ui = Type.GetType("Mono.Runtime") == null ? NewUi() : null;

        private static Ui NewUi()
        {
            return new Ui();
        }

        public void Shutdown()
        {
            _isShutdown = true;
            _ui?.CloseWindow();
        }

        internal Medium OnClientDataRequest(MediumSettings ml, Subject<Shared.DownloadState> progressSubj)
        {
            // After Shutdown, requests are answered with null without touching the lock or the
            // network.
            if (_isShutdown)
            {
                return null;
            }
            Medium resultMedium = null;
            try
            {
                lock (_onlyOneDownloadAtTime)
                {
                    // nestare se o zadne zpracovani, jenom o predani media na objekt
                    if (!Directory.Exists(PathDirectory.GetFolderPath(KnownFolder.MediaCache)))
                        Directory.CreateDirectory(PathDirectory.GetFolderPath(KnownFolder.MediaCache));

                    // Only a loopback file URI counts as local. Such a medium is rebuilt from the
                    // URI's original string and returned without a download or any progress.
                    var toLocal = ml != null && ml.UriPath != null && ml.UriPath.IsLoopback && ml.UriPath.IsFile;
                    // if is media local or there is no valid URL
                    if (toLocal)
                    {
                        resultMedium = new Medium(ml.Id, ml.Name, new Uri(ml.UriPath.OriginalString), ml.MimeType, ml.Hash, ml.Stretch, ml.Transparency, ml.Volume, ml.DefaultLength, ml.Parameters);
                        return resultMedium;
                    }

                    // else - stahne se do cache
                    var toDir = new Uri(PathDirectory.GetFolderPath(KnownFolder.MediaCache));

                    var downloadResult = DownloadManager.Instance.DownloadData(ml, toDir);

                    // The task is queued after DownloadData returns, so its progress is weighed
                    // against a total that already includes it.
                    _ui?.TaskQueued(ml);
                    var uiLock = new object();
                    bool ended = false, shown = false;
                    // States are observed on pool threads. Each one is always forwarded to the
                    // caller's subject, but it reaches the window only while the request has not
                    // ended.
                    var progressSubs = downloadResult.State.ObserveOn(Scheduler.Default).Subscribe(o =>
                    {
                        progressSubj.OnNext(o);
                        lock (uiLock)
                            if (!ended)
                            {
                                _ui?.DownloadProgress(ml, o);
                                shown = true;
                            }
                    });

                    try
                    {
                        // This blocks until the download task completes. A faulted task throws
                        // here, is logged by the catch below, and the request returns null.
                        resultMedium = downloadResult.Task.Result;
                    }
                    finally
                    {
                        progressSubs.Dispose();
                        // Dispose drops a finished state still queued: a shown window is told here, after any late state
                        lock (uiLock)
                        {
                            ended = true;
                            if (shown)
                                _ui?.DownloadProgress(ml, new Shared.DownloadState(true, null, null));
                        }
                        // The waiting count drops only after the closing state has been sent, so
                        // that final update still counts this task as waiting.
                        _ui?.TaskFinished(ml);
                    }
                }
            }
            catch (Exception e)
            {
                LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.DATA_ERROR, e, "Chyba pri stahovani media.");
            }

            return resultMedium;
        }
    }
}

/*
 * Watches for USB drives through the shared USBDiscWatcher singleton. Startup does nothing. Each
 * Process call with new basic settings replaces the previous drive-detected subscription and
 * restarts the watcher with a filter built from the SoftwareID. Shutdown disposes the subscription
 * and stops the watcher.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Kiwi.Client.Client;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.Interfaces;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    class UsbDiscJob : IBasicSettingsSensitiveStartupJob
    {
        private IDisposable _driveDetectedDisp;

        #region Implementation of IStartupJob

        public bool Startup()
        {
            return true;
        }

        public void Shutdown()
        {
            _driveDetectedDisp?.Dispose();
            USBDiscWatcher.Instance.Stop();
        }

        #endregion

        #region Implementation of IBasicSettingsSensitiveStartupJob

        public bool Process(SettingsBasic settings)
        {
            return OnBasicSettingsChanged(settings);
        }

        #endregion

        #region Private methods

        private static void UsbDriveDetected(USBDiscWatcher.DriveDetectedData data)
        {

        }

        private bool OnBasicSettingsChanged(SettingsBasic basicSettings)
        {
            // Disposing first keeps a single active subscription when settings change repeatedly.
            _driveDetectedDisp?.Dispose();
            // ObserveOn moves each notification to the default scheduler, off the thread that
            // raised it.
            _driveDetectedDisp = USBDiscWatcher.Instance.DriveDetectedObs()
                .ObserveOn(Scheduler.Default)
                .Subscribe(UsbDriveDetected);

            // Example: a SoftwareID of 42 gives the filter "42.json".
            string filter = $"{basicSettings.SoftwareID}.json";
            USBDiscWatcher.Instance.Start(filter);

            return true;
        }

        #endregion
    }
}

/*
 * Keeps a ClickOnce update checker running according to the basic settings, and shuts the
 * application down with a dedicated exit code once an update was applied and restart-after-update
 * is enabled. Startup subscribes to platform update requests on the event bus. Each Process call
 * tears down the previous checker before creating a new one and subscribing to its finish stream.
 * Periodic checks and on-demand requests through UpdaterManager both end in OnUpdateFinished.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using Kiwi.Client.Client;
using Kiwi.Client.Common;
using Kiwi.Client.Common.Shared.Ui;
using Kiwi.Client.Configuration.Interfaces;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.Applications;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;
using Kiwi.Client.Modules.Interfaces.Communicators;
using Kiwi.Client.Modules.Interfaces.Communicators.Types;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
	class ClickOnceUpdaterJob : IBasicSettingsSensitiveStartupJob
	{
		private UpdaterClickOnce _clickOnceUpdater;
		private IDisposable _updateFinishedDisp;
		private IDisposable _updatePlatfromRequestEventDisp;


		public bool Startup()
		{
			_updatePlatfromRequestEventDisp = EventBus.Instance.SubscribeToEvent<UpdatePlatformRequestEvent>(SubscribingModules.All, OnUpdatePlatformRequest);
			return true;
		}

		public void Shutdown()
		{
			_updatePlatfromRequestEventDisp?.Dispose();
			DisposeClickOnceUpdater();
		}

		public bool Process(SettingsBasic settings)
		{
			return OnBasicSettingsChanged(settings);
		}

		/// <summary>
		/// Unsubscribes first, so a result reported while the old checker winds down no longer
		/// reaches OnUpdateFinished. The checker is then told to stop and waited on before its
		/// reference is dropped.
		/// </summary>
		private void DisposeClickOnceUpdater()
		{
			_updateFinishedDisp?.Dispose();
			_updateFinishedDisp = null;
			_clickOnceUpdater?.StopChecking();
			_clickOnceUpdater?.WaitForFinished();
			_clickOnceUpdater = null;
		}


		protected bool OnBasicSettingsChanged(SettingsBasic basicSettings)
		{
			// Replacing any running checker here means repeated settings changes never leave two
			// checkers active.
			DisposeClickOnceUpdater();

			_clickOnceUpdater = new UpdaterClickOnce();
			_updateFinishedDisp = _clickOnceUpdater.UpdateFinishedObs().Subscribe(OnUpdateFinished);

			_clickOnceUpdater.StartChecking(basicSettings.ClickOnceUpdater);
			return true;
		}

		private void OnUpdateFinished(bool updated)
		{
			if (updated && GlobalSettings.Instance.RestartAfterUpdate)
			{
				LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Debug, "Uspesne aktualizovano.");
				var app = Application.Current;


				// The finish callback can arrive off the UI thread (for example from
				// ContinueWith), so shutdown is routed through the dispatcher. With no current
				// Application nothing happens.
				app?.Dispatcher.CheckedInvoke(() => {
					Application.Current.Shutdown(KiwiClientApplication.EXIT_CLICK_ONCE_UPDATE);
				});
			}
		}



		private void OnUpdatePlatformRequest(UpdatePlatformRequestEvent obj)
		{
			// The boolean result of an on-demand update goes to the same handler as the periodic
			// checker.
			UpdaterManager.Instance
				.ClickOnceUpdate()
				.ContinueWith(task => OnUpdateFinished(task.Result));
		}

	}
}

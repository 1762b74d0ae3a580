/*
 * Runs playback analytics driven by complete settings. Startup subscribes to complete-settings
 * changes on the thread pool. Each change stops the current analytics instance and, unless logging
 * is absent or "off", builds a new one with a cron schedule derived from the frequency. It then
 * subscribes to AnalyticsLogEvent so play events are tracked. Shutdown disposes both subscriptions
 * and stops analytics.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Kiwi.Client.Client;
using Kiwi.Client.Common;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Enums.Paths;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.MixpanelAnalytics;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;
using Kiwi.Client.Modules.Interfaces.Communicators;
using Kiwi.Client.Modules.Interfaces.Communicators.Types;
using Kiwi.Client.Modules.Interfaces.Media.Interfaces;
using Kiwi.Client.Modules.Interfaces.Media.Settings;
using Kiwi.Client.Modules.Interfaces.Tasks;
using Kiwi.Client.Modules.Interfaces.Tasks.Settings;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
	class MixpanelAnalyticsJob : IStartupJob
	{
		private MixpanelAnalytics.MixpanelAnalytics _analytics;
		private IDisposable _completeChangedDisp;
		private IDisposable _analyticsLogDisp;

		public bool Startup()
		{
			_completeChangedDisp = Client.SettingsManager.Instance.SettingsCompleteChangedObs().ObserveOn(Scheduler.Default).Subscribe(OnCompleteSettingsChanged);

			return true;
		}


		public void Shutdown()
		{

			if (_completeChangedDisp != null)
			{
				_completeChangedDisp.Dispose();
			}
			_analyticsLogDisp?.Dispose();
			if (_analytics != null)
			{
				_analytics.Stop();
			}
		}



		/// <summary>
		/// Maps a period in seconds to a seconds-first cron expression. 3600 gives every 60
		/// minutes, 43200 every 12 hours and 86400 daily at midnight. Any other value throws.
		/// </summary>
		private static string PeriodToCronString(int freq)
		{
			switch (freq)
			{
				case 3600:
					return "0 0/60 * * * ?";
				case 43200:
					return "0 0 0/12 * * ?";
				case 86400:
					return "0 0 0 * * ?";
			}
			throw new ArgumentException("Unsupported period for Cron.");
		}

		private void OnCompleteSettingsChanged(SettingsComplete completeSettings)
		{
			InitializeMixpanelAnalytics(completeSettings);

		}

		private void InitializeMixpanelAnalytics(SettingsComplete completeSett)
		{
			// When logging is missing or its type is "off" in any letter case, the event
			// subscription is disposed and analytics stopped, but the _analytics reference is
			// kept.
			if (completeSett.LogParams == null || completeSett.LogParams.Type.ToLower().Equals("off"))
			{
				_analyticsLogDisp?.Dispose();
				_analytics?.Stop();
				return;
			}
			try
			{
				// The cron string is computed before Stop, so an unsupported frequency throws into
				// the catch below and leaves the previous instance running and subscribed.
				var cron = PeriodToCronString(completeSett.LogParams.Frequency);

				if (_analytics != null)
				{
					_analytics.Stop();
				}
				// Any type other than "server", such as "local", still creates analytics, but with
				// the server mode set to Off.
				var mode= completeSett.LogParams.Type.ToLower().Equals("server")
					? AnalyticsSettings.AnalyticsServer.On
					: AnalyticsSettings.AnalyticsServer.Off;

				
				_analytics = new MixpanelAnalytics.MixpanelAnalytics(new AnalyticsSettings(LoggerManager.Instance.Logger, completeSett.LogParams.ApiKey, GlobalSettings.Instance.SoftwareId, cron, mode));

				_analytics.Start();

				// Resubscribing after Start makes play events reach only the new instance.
				_analyticsLogDisp?.Dispose();
				_analyticsLogDisp = EventBus.Instance.SubscribeToEvent<AnalyticsLogEvent>(SubscribingModules.All, OnMixpanelAnalyticsLogEvent);
			}
			catch (Exception ex)
			{
				LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Critical, ex, "Chyba pri vytvareni MixpanelAnalytics modulu");
			}
		}

		/// <summary>
		/// Tracking failures are logged here and never propagate back to the event bus.
		/// </summary>
		private void OnMixpanelAnalyticsLogEvent(AnalyticsLogEvent ev)
		{
			try
			{
				var aevent = new AnalyticsItem(ev.Id,ev.MimeType,ev.SecondsPlayed,ev.Filename);

				_analytics.TrackPlay(aevent);
			}
			catch (Exception ex)
			{
				LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Critical, ex, "Chyba pri trackovani media do MixpanelAnalytics");
			}
		}
	}
}

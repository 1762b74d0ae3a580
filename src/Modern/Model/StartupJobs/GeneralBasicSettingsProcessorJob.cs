/*
 * Turns basic settings into a server communicator and wires its streams into the client. Process
 * validates the settings and builds communicator settings from the default communicator and the
 * low-level modules found by id. It installs the communicator through ModuleManager, registers
 * required modules and hands the communicator on. Handing on points the download manager at the
 * communicator, triggers an update check and resubscribes to its command and settings streams on
 * the thread pool. Incoming commands are republished as events. Incoming settings are loaded,
 * saved to the config location and announced with SettingsReceivedEvent.
 */
using Kiwi.Client.Client;
using Kiwi.Client.Client.Modules;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;
using Kiwi.Client.Modules.Interfaces.Communicators;
using Kiwi.Client.Modules.Interfaces.Communicators.Interfaces;
using Kiwi.Client.Modules.Interfaces.Communicators.Types;
using System;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Xml.Serialization;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
	class GeneralBasicSettingsProcessorJob : IBasicSettingsSensitiveStartupJob
	{

		/// <summary>
		/// Kept so later incoming settings can find the default config file and the save location.
		/// </summary>
		internal SettingsBasic BasicSettings { get; private set; }

		
		private IDisposable _onIncomingCommandDisp;
		private IDisposable _onIncomingSettingsDisp;
		private IDisposable _onCommunicatorChangedDisp;

		public bool Startup()
		{
			//do nothing
			return true;
		}

		public void Shutdown()
		{
			_onCommunicatorChangedDisp?.Dispose();
			// Passing null clears the communicator held by ModuleManager.
			ModuleManager.Instance.SetServerCommunicator(null);
			_onIncomingCommandDisp?.Dispose();
			_onIncomingSettingsDisp?.Dispose();
		}



		public bool Process(SettingsBasic basicSett)
		{

			// A null argument returns false and leaves the previously stored BasicSettings
			// untouched.
			if (basicSett == null)
			{
				LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Critical, "Chyba: BasicSettingsChangeHandler - Basic settings je null. Ignoruji, nic nemenim.");
				return false;
			}

			// Stored before the communicator checks, so even when Process returns false the new
			// settings are the ones used later by DefaultSettingsStr and OnIncomingSettings.
			BasicSettings = basicSett;

			if (basicSett.DefaultServerCommunicator == null)
			{
				LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Warning, "ServerCommunicator je null, nebude mozne komunikovat se serverem.");
				return false;
			}

			// Each lookup takes the first module with a matching id. A missing id yields null,
			// which is passed on as is.
			var commModSettings = BasicSettings.ServerCommunicatorLowLevelModules.FirstOrDefault(ms => ms.Id == basicSett.DefaultServerCommunicator.SettingsDownloaderLowLevelModuleName);
			var updCheckerModSettings = BasicSettings.ServerCommunicatorLowLevelModules.FirstOrDefault(ms => ms.Id == basicSett.DefaultServerCommunicator.CheckForUpdatesLowLevelModuleName);
			var reporterModSettings = BasicSettings.ServerCommunicatorLowLevelModules.FirstOrDefault(ms => ms.Id == basicSett.DefaultServerCommunicator.MessageReporterLowLevelModuleName);

			var newModSett = new CommunicationHighLevelModuleSettings(   basicSett.DefaultServerCommunicator
				                                                       , commModSettings
				                                                       , updCheckerModSettings
																	   , reporterModSettings
				                                                       , LoggerManager.Instance.Logger
				                                                       , basicSett.SoftwareID
																	   , basicSett.ClientVersion);

			// The old change subscription is dropped before a new communicator is installed. That
			// communicator is handed on explicitly below, and the subscription is renewed
			// afterwards.
			_onCommunicatorChangedDisp?.Dispose();
			ModuleManager.Instance.SetServerCommunicator(newModSett);

			// Reads back what ModuleManager actually holds rather than trusting newModSett, since
			// installing can leave no communicator.
			if (ModuleManager.Instance.ServerCommunicator == null)
			{
				LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Warning, "ServerCommunicator je null, nebude mozne komunikovat se serverem.");
				return false;
			}
			
			ModuleManager.Instance.RequiredModulesAdd(basicSett);

			HandOnServerCommunicator(ModuleManager.Instance.ServerCommunicator);

			// a communicator that the complete settings set later is handed on the same way
			_onCommunicatorChangedDisp = ModuleManager.Instance.ServerCommunicatorChangedObs().Subscribe(HandOnServerCommunicator);

			return true;
		}

		/// <summary>
		/// Each call replaces the previous command and settings subscriptions, so only the latest
		/// communicator's streams are handled. ObserveOn(Scheduler.Default) moves the handlers onto
		/// the thread pool.
		/// </summary>
		private void HandOnServerCommunicator(IClientCommunicationHighLevelModule communicator)
		{
			DownloadManager.Instance.CommunicationModule = communicator;

			UpdaterManager.Instance.CheckForUpdates();


			_onIncomingCommandDisp?.Dispose();
			_onIncomingCommandDisp = communicator.CommandReceived.ObserveOn(Scheduler.Default).Subscribe(OnIncomingCommand);

			_onIncomingSettingsDisp?.Dispose();
			_onIncomingSettingsDisp = communicator.SettingsReceived.ObserveOn(Scheduler.Default).Subscribe(OnIncomingSettings);
		}


		/// <summary>
		/// Returns an empty string when no default location is set or its file does not exist.
		/// Otherwise it returns the whole file read from the URI's local path.
		/// </summary>
		internal static string GetDefaultSettingsStr(SettingsBasic basicSettings)
		{
			if (basicSettings.DefaultConfigLocation != null && File.Exists(basicSettings.DefaultConfigLocation.LocalPath))
			{
				return File.ReadAllText(basicSettings.DefaultConfigLocation.LocalPath);
			}
			return string.Empty;
		}


		private string DefaultSettingsStr => GetDefaultSettingsStr(BasicSettings);


		private void OnIncomingCommand(ClientCommand command)
		{
			EventBus.Instance.SendEvent("client", "GeneralBasicSettingsProcessorJob", "1", new IncomingClientCommandEvent(command));
		}

		private void OnIncomingSettings(string loadedSettings)
		{
			// The string is loaded first and then rejected if it was empty or the load result is
			// not OK. In either case nothing is saved and no SettingsReceivedEvent is sent.
			var loadResult = SettingsManager.Instance.LoadCompleteSettings(loadedSettings, DefaultSettingsStr);

			if (string.IsNullOrEmpty(loadedSettings) || !loadResult.Result.OK)
			{
				LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Critical, "Spatny format settings, chyba pri nacitani. Pravdepodobne nebudou kompletni.");
				return;
			}

			// Saves loadResult.Source, the text reported by the loader, rather than the raw
			// string. A write failure is only logged, and the event below is still sent.
			if (!string.IsNullOrEmpty(BasicSettings.ConfigLocation.LocalPath))
			{
				LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Debug, "Ukladam nove stazene complete settings pro priste: " + BasicSettings.ConfigLocation.LocalPath);
				try
				{
					File.WriteAllText(BasicSettings.ConfigLocation.LocalPath, loadResult.Source);
				}
				catch (Exception e)
				{
					LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Error, e, "Nepodarilo se ulozit complete settings: " + BasicSettings.ConfigLocation.LocalPath);
				}
			}

			EventBus.Instance.SendEvent("client", "GeneralBasicSettingsProcessorJob", "1", new SettingsReceivedEvent());
		}

	}
}

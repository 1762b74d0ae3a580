/*
 * Applies a complete settings set to the running client. Process updates or replaces the server
 * communicator and registers modules. It installs the named media display handler, prunes subtitle
 * files and requests every medium, waiting for them unless downloads are non-blocking. It then
 * reloads tasks and replaces all updaters. The settings are stored at the end so the next call can
 * compare communicator ids. _updaters pairs each Updater with its finish subscription, and both
 * Process and Shutdown unload all of them.
 */
using Kiwi.Client.Client;
using Kiwi.Client.Client.Modules;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Enums.Paths;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.ClientInterface;
using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows;
using Kiwi.Client.Common;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Kiwi.Client.Modules.Interfaces.Communicators;
using Kiwi.Client.Modules.Interfaces.Media.Interfaces;
using Kiwi.Client.Modules.Interfaces.Media.Settings;
using Kiwi.Client.Modules.Interfaces.Tasks;
using Kiwi.Client.Modules.Interfaces.Tasks.Settings;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
	class GeneralCompleteSettingsJob : ICompleteSettingsSensitiveStartupJob
	{
		private static string SubtitlesFolderPath => PathDirectory.GetFolderPath(KnownFolder.Content, "subtitles");


		/// <summary>
		/// Previously applied settings, read only to compare communicator ids. It is null on the
		/// first call, so the communicator is then always replaced.
		/// </summary>
		private SettingsComplete CompleteSettings { get; set; }
		private readonly Dictionary<Updater, IDisposable> _updaters = new Dictionary<Updater, IDisposable>();

		

		public bool Startup()
		{
			//do nothing
			return true;
		}

		public void Shutdown()
		{
			UnloadUpdaters(_updaters);
		}


		public bool Process(SettingsComplete completeSett)
		{

			LogApplicationDeployment();

			LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Debug, "Nacitam settings: " + completeSett.Info.Source + ", " + completeSett.Info.Version + ", " + completeSett.Info.Created.ToString("G"));

			if (completeSett.CommunicatorHighLevel != null)
			{

				var commModSettings = completeSett.CommunicationsLowLevel.FirstOrDefault(ms => ms.Id == completeSett.CommunicatorHighLevel.SettingsDownloaderLowLevelModuleName);
				var updCheckerModSettings = completeSett.CommunicationsLowLevel.FirstOrDefault(ms => ms.Id == completeSett.CommunicatorHighLevel.CheckForUpdatesLowLevelModuleName);
				var reporterModSettings = completeSett.CommunicationsLowLevel.FirstOrDefault(ms => ms.Id == completeSett.CommunicatorHighLevel.MessageReporterLowLevelModuleName);

				// If the old and new communicator ids are both "A", the existing communicator gets
				// ApplyNewSettings. A change from "A" to "B", or a first run, installs a new
				// communicator through SetServerCommunicator.
				var newModSett = new CommunicationHighLevelModuleSettings(completeSett.CommunicatorHighLevel, commModSettings, updCheckerModSettings, reporterModSettings, LoggerManager.Instance.Logger, completeSett.BasicSettings.SoftwareID, completeSett.BasicSettings.ClientVersion);

				

				//some of the high-level communicator's settings changed
				if (CompleteSettings?.CommunicatorHighLevel != null && CompleteSettings.CommunicatorHighLevel.Id == completeSett.CommunicatorHighLevel.Id)
					ModuleManager.Instance.ServerCommunicator.ApplyNewSettings(newModSett);
				else //high-level communicator is changing completely
				{
					ModuleManager.Instance.SetServerCommunicator(newModSett);
				}
			}
			// Runs even when no high-level communicator is configured.
			ModuleManager.Instance.RequiredModulesAdd(completeSett);
			UpdaterManager.Instance.CheckForUpdates();

			// The lambda captures this call's settings, and each Process replaces the handler, so
			// display requests always use the latest set.
			BrushCreator.Instance.NamedMediaModuleDisplayRequestHandler = (moduleName, contentSize) => NamedMediaModuleDisplayRequestHandler(completeSett, moduleName, contentSize);

			SolveSubtitles(completeSett);


			try
			{
				// All requests are issued before any wait, so media processing can overlap. If a
				// Wait throws, the remaining waits are skipped and the exception is logged.
				var mediumProcessingList = new List<RequestDataResult>();
				foreach (var medium in completeSett.MediaList)
					mediumProcessingList.Add(DataSupplier.Instance.RequestData(medium));

				if (!GlobalSettings.Instance.NonBlockingMediaDownload)
					foreach (var rdr in mediumProcessingList)
						rdr.MediumProcessing.Wait();
			}
			catch (Exception ex)
			{
				LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Critical, ex);
			}




			InitializeTasks(completeSett);

			// Every old updater is stopped before the new set starts, one Updater per settings
			// entry. Each result in a finished update is logged as its own line.
			UnloadUpdaters(_updaters);
			foreach (var updaterSett in completeSett.Updaters)
			{
				var updater = new Updater();
				_updaters.Add(updater, updater.UpdateFinishedObs().Subscribe(results => results.ForEach(r => LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Info, "Vysledek aktualizace: " + r))));
				updater.StartChecking(updaterSett);
			}


			// Stored only after every earlier step returned, so an exception escaping from
			// InitializeTasks or the updater loop leaves the previous settings in place.
			CompleteSettings = completeSett;

			return true;
		}


		/// <summary>
		/// A null task list leaves the current tasks running. Otherwise the existing tasks are
		/// unloaded and waited on before the new set is installed.
		/// </summary>
		private static void InitializeTasks(SettingsComplete completeSett)
		{
			if (completeSett.Tasks == null)
				return;


			if (TaskManager.Instance.Tasks != null && TaskManager.Instance.Tasks.Count > 0)
				TaskManager.Instance.UnloadTasks().Wait();

			var tasks = completeSett.Tasks.Select(set => new TaskModuleSettings(set, LoggerManager.Instance.Logger)).ToList();

			TaskManager.Instance.SetTasks(tasks);
		}





		/// <summary>
		/// For each updater the subscription is disposed first, then it is stopped and waited on.
		/// The dictionary is cleared at the end so Process can refill it.
		/// </summary>
		private static void UnloadUpdaters(Dictionary<Updater, IDisposable> updaters)
		{
			if (updaters == null || updaters.Count <= 0)
				return;

			var updaterKeys = updaters.Keys.ToList();
			updaterKeys.ForEach(upd =>
			{
				var disp = updaters[upd];
				disp.Dispose();

				upd.StopChecking();
				upd.WaitForFinished();
			});
			updaters.Clear();

		}


		/// <summary>
		/// Finds the media module settings by id and gets the module. It initializes the module
		/// only while it is Unloaded, starts its content and returns the display. The result is
		/// null when no module is found.
		/// </summary>
		private static UIElement NamedMediaModuleDisplayRequestHandler(SettingsComplete completeSett, string moduleName, Size contentSize)
		{
			UIElement display = null;

			var mModuleSettings = completeSett.Media.FirstOrDefault(ms => ms.Id == moduleName);

			var module = ModuleManager.Instance.GetModule<IClientMediaModule>(mModuleSettings);

			if (module != null)
			{
				if (module.State == ModuleState.Unloaded)
				{

					if (mModuleSettings.Content != null && mModuleSettings.Content.UsedContent != null)
						mModuleSettings.Content.UsedContent.Select(mc => DataSupplier.Instance.RequestData(mc).MediumProcessing.Result).ToList();

					var mediaModuleSettings = new MediaModuleSettings(mModuleSettings, LoggerManager.Instance.Logger, contentSize);
					module.Init(mediaModuleSettings);
				}


				display = module.Content.Display;
				module.Content.Start(null, true);
				
			}
			return display;
		}


		/// <summary>
		/// Keeps each subtitle file named in the media list that exists on disk, together with its
		/// ".xml" companion, and deletes every other file in the folder. For example, "a%20b.srt"
		/// is decoded to "a b.srt", which keeps "a b.srt" and "a b.srt.xml".
		/// </summary>
		private void SolveSubtitles(SettingsComplete completeSett)
		{
			try
			{

				var fileList = new List<string>();

				var mediaList = completeSett.MediaList;

				if (mediaList != null)
				{
					mediaList.Where(m => m.MimeType == "image/vnd.dvb.subtitle" || m.MimeType == "text/srt").ToList().ForEach(ms =>
					{
						var filename = HttpUtility.UrlDecode(ms.FileName);

						if (Directory.Exists(SubtitlesFolderPath) && File.Exists(Path.Combine(SubtitlesFolderPath, filename)))
						{
							fileList.Add(filename);
							fileList.Add(filename + ".xml");
						}
					});
				}

				
				if (Directory.Exists(SubtitlesFolderPath))
				{
					var contentSubtitlesDirList = Directory.GetFiles(SubtitlesFolderPath).ToList();

					// GetFiles returns full paths, so matching uses EndsWith against the kept
					// names. Path.Combine with an absolute second argument yields that path
					// unchanged.
					contentSubtitlesDirList.Where(f => !fileList.Any(f.EndsWith)).ToList().ForEach(delegate(string i)
					{
						File.Delete(Path.Combine(SubtitlesFolderPath, i));
					});
				}
			}
			catch (Exception ex)
			{
				LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Critical, ex);
			}



		}

		/// <summary>
		/// Logs only for ClickOnce network deployments. Any exception is logged rather than
		/// stopping Process.
		/// </summary>
		private void LogApplicationDeployment()
		{
			if (!ApplicationDeployment.IsNetworkDeployed)
				return;

			try
			{
				//current version
				LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Debug, $"version: {ApplicationDeployment.CurrentDeployment.CurrentVersion}");

				if (ApplicationDeployment.CurrentDeployment != null && ApplicationDeployment.CurrentDeployment.ActivationUri != null)
				{
					LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Debug, $"deployment link - activation uri: {ApplicationDeployment.CurrentDeployment.ActivationUri}");
				}

				if (ApplicationDeployment.CurrentDeployment != null && ApplicationDeployment.CurrentDeployment.UpdateLocation != null)
				{
					LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Debug, $"deployment link - update location: {ApplicationDeployment.CurrentDeployment.UpdateLocation}");
				}
			}
			catch(Exception ex)
			{
				LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Critical, ex);
			}
		}


	}
}

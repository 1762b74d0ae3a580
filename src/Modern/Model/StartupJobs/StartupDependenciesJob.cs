/*
 * Prepares the runtime at startup. It creates the data folder if it is missing and raises the
 * default HTTP connection limit. On the first run of a network-deployed install, it shows a
 * message box listing external applications whose initialization failed. Startup always returns
 * true, and Shutdown does nothing.
 */
using System;
using System.Deployment.Application;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using Kiwi.Client.Common;
using Kiwi.Client.Common.Types.Modern;
using Kiwi.Client.Configuration;
using Kiwi.Client.Modern.Model.Interfaces;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    internal class StartupDependenciesJob : IStartupJob
    {
        /// <summary>
        /// ServicePointManager.DefaultConnectionLimit caps concurrent connections per host. This
        /// value applies to service points created after it is set.
        /// </summary>
        private const int WEB_RESPONSE_CONNECTION_LIMIT = 100;

        public bool Startup()
        {
            CheckDataFolder();
            SetConnectionLimit();
            CheckDependencies();

            return true;
        }

        public void Shutdown()
        {
        }

        private static void ReportMissingDependecies(string[] dependencyList)
        {
            // An empty list shows no dialog.
            if (dependencyList.Length == 0)
            {
                return;
            }

            MessageBox.Show("Nebyly nalezeny tyto závislosti: " + Environment.NewLine + string.Join(Environment.NewLine, dependencyList),
                            "Chybějící závislosti",
                            MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void SetConnectionLimit()
        {
            ServicePointManager.DefaultConnectionLimit = WEB_RESPONSE_CONNECTION_LIMIT;
        }

        private void CheckDependencies()
        {
            var notRegisteredDependencies = Configuration.Confman.ExternalApplicationDirectory.GetInitializationMessagesFailed().ToArray();
            // The dialog appears only when the setting allows it, at least one dependency failed,
            // and the app runs as a network deployment on its first run. IsNetworkDeployed is
            // checked first because CurrentDeployment throws when the app was not network
            // deployed.
            if (GlobalSettings.Instance.CheckDependeciesOnFirstRun &&
                notRegisteredDependencies.Length != 0 &&
                ApplicationDeployment.IsNetworkDeployed &&
                ApplicationDeployment.CurrentDeployment != null &&
                ApplicationDeployment.CurrentDeployment.IsFirstRun)
            {
                ReportMissingDependecies(notRegisteredDependencies);
            }
        }

        private void CheckDataFolder()
        {
            var kiwiDataPath = Configuration.Confman.PathDirectory.GetFolderPath(Configuration.Enums.Paths.KnownFolder.DataDirectory);

            // CreateDirectory also creates any missing parent folders of the data path.
            if (!Directory.Exists(kiwiDataPath))
                Directory.CreateDirectory(kiwiDataPath);
        }
    }
}

/*
 * Makes sure the basic settings XML exists in the install directory and loads it through
 * SettingsManager. A missing file, and its directory if needed, is first created from the default
 * settings string. A file that fails to load is renamed with a ".fail" suffix and replaced by a
 * fresh default, which is then loaded again. TryCreateDefault writes that default and turns any
 * exception into a logged warning and false.
 */
using System;
using System.IO;
using Kiwi.Client.Client;
using Kiwi.Client.Common.Interfaces;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;

namespace Kiwi.Client.Modern.Model.Settings
{
    class BasicSettingsLoader
    {
        /// <summary>
        /// Recomputed on each access, so it follows SettingsManager's current InstallDirPath.
        /// </summary>
        public static string BasicSettingsFilePath => Path.Combine(SettingsManager.Instance.InstallDirPath, "client_settings.xml");

        #region Public methods

        public bool Load()
        {
            if (!File.Exists(BasicSettingsFilePath))
            {
                if(!Directory.Exists(Path.GetDirectoryName(BasicSettingsFilePath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(BasicSettingsFilePath));

                File.WriteAllText(BasicSettingsFilePath, SettingsManager.CreateDefaultBasicSettingsString());
            }

            // Reached without a file only if the write above left none behind; this is logged as
            // critical and the load fails.
            if (!File.Exists(BasicSettingsFilePath))
            {
                LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Critical, "Neni read/write pristup k souboru: " + BasicSettingsFilePath);
                return false;
            }

            string settingsString = File.ReadAllText(BasicSettingsFilePath);

            var content = SettingsManager.Instance.LoadBasicSettings(settingsString);

            if (content.Result.Result.OK) 
            {
                return true;
            }

            // File.Move throws when the destination exists, so an older backup is removed first
            // and only the latest failed file is kept.
            if (File.Exists(BasicSettingsFilePath + ".fail"))
            {
                File.Delete(BasicSettingsFilePath + ".fail");
            }

            LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Info, "Zalohuji stary basic settings soubor: " + BasicSettingsFilePath + ".fail");
            File.Move(BasicSettingsFilePath, BasicSettingsFilePath + ".fail");

            // Short-circuits: the reload runs only if the default file was written, and the result
            // is that reload's OK flag.
            return TryCreateDefault() && SettingsManager.Instance.LoadBasicSettings(File.ReadAllText(BasicSettingsFilePath)).Result.Result.OK;
        }

        /// <summary> Tries to create a default basic settings xml file. </summary>
        internal static bool TryCreateDefault()
        {
            try
            {
                LoggerManager.Instance.Logger.Info(typeof(BasicSettingsLoader), "Vytvarim defaultni basic settings soubor: " + BasicSettingsFilePath);
                File.WriteAllText(BasicSettingsFilePath, SettingsManager.CreateDefaultBasicSettingsString());
                return true;
            }
            catch (Exception ex)
            {
                LoggerManager.Instance.Logger.Warning(typeof(BasicSettingsLoader), ex, "Nevytvoril jsem defaultni basic settings soubor");
                return false;
            }
        }

        #endregion
    }
}

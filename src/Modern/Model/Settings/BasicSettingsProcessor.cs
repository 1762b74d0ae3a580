/*
 * Returns the text of the default configuration file named in the basic settings, or an empty
 * string when no location is set or no file exists at its local path.
 */
using System.IO;
using System.Windows;
using Kiwi.Client.Configuration.Types.Settings;

namespace Kiwi.Client.Modern.Model.Settings
{
    static class BasicSettingsProcessor
    {
        internal static string GetDefaultSettingsStr(SettingsBasic basicSettings)
        {
            if (basicSettings.DefaultConfigLocation != null && File.Exists(basicSettings.DefaultConfigLocation.LocalPath))
            {
                return File.ReadAllText(basicSettings.DefaultConfigLocation.LocalPath);
            }

            return string.Empty;
        }
    }
}

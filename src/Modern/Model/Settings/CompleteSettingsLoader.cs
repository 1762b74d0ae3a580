/*
 * Loads the complete settings file named by the basic settings' ConfigLocation into
 * SettingsManager, HTML-decoding its text and passing the default config text from
 * BasicSettingsProcessor. When that file is missing, it waits synchronously for a settings request
 * to the server and only checks that the reply is not blank. A parse failure is logged but still
 * returns true. False comes only from an unset path or a blank server reply.
 */
using System.IO;
using System.Reactive.Concurrency;
using System.Text;
using System.Web;
using Kiwi.Client.Client;
using Kiwi.Client.Client.Modules;
using Kiwi.Client.Common.Interfaces;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;

namespace Kiwi.Client.Modern.Model.Settings
{
    class CompleteSettingsLoader
    {
        internal bool Load( SettingsBasic basicSett )
        {
            if (basicSett.ConfigLocation == null || string.IsNullOrEmpty(basicSett.ConfigLocation.LocalPath))
            {
                LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Warning, "Nepodařilo se načíst soubor complete settings. Cesta k souboru ConfigLocation nebyla nastavena.");
                return false;
            }

            if (!File.Exists(basicSett.ConfigLocation.LocalPath))
            {
                LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Warning, "Nepodařilo se načíst soubor complete settings, soubor neexistuje: " + basicSett.ConfigLocation.LocalPath);
                LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Info, "Vytvarim defaultni complete settings soubor: " + basicSett.ConfigLocation.LocalPath);
                LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Info, "Pokus o nacteni settings ze serveru.");
                var tskCompleteSettingsStr = ModuleManager.Instance.ServerCommunicator.RequestSettingsAsync();
                // Wait blocks the calling thread until the request completes; a faulted task
                // rethrows here as an AggregateException.
                tskCompleteSettingsStr.Wait();
                if (string.IsNullOrWhiteSpace(tskCompleteSettingsStr.Result))
                {
                    return false;
                }
            }
            else
            {
                string completeSettings = File.ReadAllText(basicSett.ConfigLocation.LocalPath, Encoding.UTF8);
                // The decoded text is what gets parsed, so entity-escaped content such as
                // &lt;Settings&gt; loads as ordinary XML.
                var res = SettingsManager.Instance.LoadCompleteSettings(HttpUtility.HtmlDecode(completeSettings), BasicSettingsProcessor.GetDefaultSettingsStr(basicSett));

                if (res?.Result?.Errors != null)
                {
                    foreach (var err in res.Result.Errors)
                    {
                        LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Warning, err, "Complete settings loading problem");
                    }
                }

                // When decoding changed the text and parsing succeeded, the decoded form is
                // written back, so the next load reads plain XML directly.
                if (completeSettings != HttpUtility.HtmlDecode(completeSettings) && res.Result.OK)
                {
                    File.WriteAllText(basicSett.ConfigLocation.LocalPath, HttpUtility.HtmlDecode(completeSettings)); 
                }

                if (string.IsNullOrEmpty(completeSettings) || (!res.Result.OK))
                {
                    LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Info, "Chyba pri parsovani settings, zapinam Redownload timer.");
                }
            }

            return true;
        }
    }
}

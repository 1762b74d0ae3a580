using System;
using System.IO;
using System.Xml.Linq;
using Kiwi.Client.Client;

namespace Kiwi.Client.Common
{
    /// <summary>
    /// Client-wide switches, read from the elements of client_settings.xml in the install folder
    /// (where UpdateBasicSettings writes the ClickOnce URL parameters), each with a default.
    /// </summary>
    public class GlobalSettings
    {
        private static readonly object INSTANCE_LOCK = new object();
        private static GlobalSettings _instance;

        public static GlobalSettings Instance
        {
            get { lock (INSTANCE_LOCK) { return _instance ?? (_instance = new GlobalSettings()); } }
        }

        public string SoftwareId { get; private set; }
        public bool BugTracingEnabled { get; private set; }
        public bool LogDebugMessages { get; private set; }
        public string BarcodePortName { get; private set; }
        public int BarcodeBaudRate { get; private set; } = 9600;
        public string BarcodeHwId { get; private set; }
        public bool BarcodeHangDetection { get; private set; }
        public string BarcodeNewLine { get; private set; } = "\r\n";
        public bool RestartAfterUpdate { get; private set; } = true;
        public bool NonBlockingMediaDownload { get; private set; }
        public int DeleteOldContentInPercent { get; private set; } = 10;
        public int DeleteOldContentInMonths { get; private set; } = 3;
        public bool CheckDependeciesOnFirstRun { get; private set; } = true;
        public string TimeServer { get; private set; } = "pool.ntp.org";
        public string AnalyticsServerUrl { get; private set; } = "https://api.mixpanel.com";

        private GlobalSettings()
        {
            Reload();
        }

        /// <summary>
        /// Reads the values again from client_settings.xml; a value that is missing or does not
        /// parse keeps its default.
        /// </summary>
        public void Reload()
        {
            var path = Path.Combine(SettingsManager.Instance.InstallDirPath, SettingsManager.BASIC_SETTINGS_FILE_NAME);
            XElement root = null;
            try
            {
                if (File.Exists(path))
                    root = XDocument.Load(path).Root;
            }
            catch (Exception)
            {
                // poskozeny soubor: plati vychozi hodnoty
            }

            var global = root;
            SoftwareId = (string)global?.Element("SoftwareID") ?? SoftwareId;
            BugTracingEnabled = Read(global, "BugTracingEnabled", BugTracingEnabled);
            LogDebugMessages = Read(global, "LogDebugMessages", LogDebugMessages);
            BarcodePortName = (string)global?.Element("BarcodePortName") ?? BarcodePortName;
            BarcodeBaudRate = Read(global, "BarcodeBaudRate", BarcodeBaudRate);
            BarcodeHwId = (string)global?.Element("BarcodeHwId") ?? BarcodeHwId;
            BarcodeHangDetection = Read(global, "BarcodeHangDetection", BarcodeHangDetection);
            BarcodeNewLine = Unescape((string)global?.Element("BarcodeNewLine")) ?? BarcodeNewLine;
            RestartAfterUpdate = Read(global, "RestartAfterUpdate", RestartAfterUpdate);
            NonBlockingMediaDownload = Read(global, "NonBlockingMediaDownload", NonBlockingMediaDownload);
            DeleteOldContentInPercent = Read(global, "DeleteOldContentInPercent", DeleteOldContentInPercent);
            DeleteOldContentInMonths = Read(global, "DeleteOldContentInMonths", DeleteOldContentInMonths);
            CheckDependeciesOnFirstRun = Read(global, "CheckDependeciesOnFirstRun", CheckDependeciesOnFirstRun);
            TimeServer = (string)global?.Element("TimeServer") ?? TimeServer;
            AnalyticsServerUrl = (string)global?.Element("AnalyticsServerUrl") ?? AnalyticsServerUrl;
        }

        private static bool Read(XElement parent, string name, bool fallback)
        {
            return bool.TryParse((string)parent?.Element(name), out var value) ? value : fallback;
        }

        private static int Read(XElement parent, string name, int fallback)
        {
            return int.TryParse((string)parent?.Element(name), out var value) ? value : fallback;
        }

        private static string Unescape(string text)
        {
            return text?.Replace("\\r", "\r").Replace("\\n", "\n");
        }
    }
}

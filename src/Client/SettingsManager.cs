using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Xml.Linq;
using Kiwi.Client.Common;
using Kiwi.Client.Configuration;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Enums.Paths;
using Kiwi.Client.Configuration.Interfaces;
using Kiwi.Client.Configuration.Types;
using Kiwi.Client.Configuration.Types.Settings;

namespace Kiwi.Client.Client
{
    /// <summary>
    /// Loads the basic settings (client_settings.xml in the install folder) and the complete
    /// settings (from the server or the file at ConfigLocation) and publishes each loaded one.
    /// Both are plain XML, read with LINQ to XML; the README shows an example of each.
    /// </summary>
    public class SettingsManager
    {
        public const string BASIC_SETTINGS_FILE_NAME = "client_settings.xml";

        private static readonly object INSTANCE_LOCK = new object();
        private static SettingsManager _instance;

        public static SettingsManager Instance
        {
            get { lock (INSTANCE_LOCK) { return _instance ?? (_instance = new SettingsManager()); } }
        }

        private readonly Subject<SettingsBasic> _settingsBasicChangedSubj = new Subject<SettingsBasic>();
        private readonly Subject<SettingsComplete> _settingsCompleteChangedSubj = new Subject<SettingsComplete>();

        public ClientSettings Settings { get; } = new ClientSettings();

        /// <summary>
        /// The program's own folder, where client_settings.xml lies.
        /// </summary>
        public string InstallDirPath { get; internal set; } = AppDomain.CurrentDomain.BaseDirectory;

        private SettingsManager()
        {
        }

        public IObservable<SettingsBasic> SettingsBasicChangedObs()
        {
            return _settingsBasicChangedSubj;
        }

        public IObservable<SettingsComplete> SettingsCompleteChangedObs()
        {
            return _settingsCompleteChangedSubj;
        }

        /// <summary>
        /// Working basic settings: every folder under the data root, and the stand-in server
        /// communicator serving the folder Server there.
        /// </summary>
        public static string CreateDefaultBasicSettingsString()
        {
            Func<KnownFolder, string, string> folder = (known, sub) => PathDirectory.GetFolderPath(known, sub);
            return new XDocument(new XElement("ClientSettings",
                new XElement("SoftwareID", Environment.MachineName),
                new XElement("ClientVersion", typeof(SettingsManager).Assembly.GetName().Version.ToString()),
                new XElement("LogDir", PathDirectory.GetFolderPath(KnownFolder.ClientLogDirectory).Path),
                new XElement("ConfigLocation", folder(KnownFolder.DataDirectory, "settings.xml")),
                new XElement("DefaultConfigLocation", folder(KnownFolder.DataDirectory, "default_settings.xml")),
                new XElement("DynamicModulesDirectoryPath", folder(KnownFolder.DataDirectory, "Modules")),
                new XElement("DynamicModulesUpdateDirectoryPath", folder(KnownFolder.DataDirectory, "ModulesUpdate")),
                new XElement("DynamicModulesDeletedPath", folder(KnownFolder.DataDirectory, "ModulesDeleted")),
                new XElement("DefaultServerCommunicator",
                    new XAttribute("Type", "HighLevelCommunicator"),
                    new XAttribute("Id", "KiwiServer"),
                    new XAttribute("Address", folder(KnownFolder.DataDirectory, "Server"))),
                new XElement("DisableAdministrativeTools", false),
                new XElement("AlwaysOnTop", true),
                new XElement("DisplaysInUse", 1))).ToString();
        }

        public Task<SettingsLoadResult> LoadBasicSettings(string basicSettingsXml)
        {
            try
            {
                var basic = ParseBasic(XDocument.Parse(basicSettingsXml).Root);
                Settings.Basic = basic;
                GlobalSettings.Instance.Reload();
                _settingsBasicChangedSubj.OnNext(basic);
                return Task.FromResult(new SettingsLoadResult(new SettingsResult(true, null), basicSettingsXml));
            }
            catch (Exception e)
            {
                return Task.FromResult(new SettingsLoadResult(new SettingsResult(false, new List<Exception> { e }), basicSettingsXml));
            }
        }

        /// <summary>
        /// Writes each parameter into the basic settings as the element of its name, replacing
        /// its value, and saves them to basicSettingsFilePath.
        /// </summary>
        public SettingsResult UpdateBasicSettings(string basicSettingsXml, string basicSettingsFilePath, Dictionary<string, object> parameters)
        {
            try
            {
                var doc = XDocument.Parse(basicSettingsXml);
                foreach (var parameter in parameters)
                    doc.Root.SetElementValue(parameter.Key, parameter.Value?.ToString() ?? string.Empty);
                doc.Save(basicSettingsFilePath);
                return new SettingsResult(true, null);
            }
            catch (Exception e)
            {
                return new SettingsResult(false, new List<Exception> { e });
            }
        }

        /// <summary>
        /// Loads complete settings; a section that they lack is taken from the default settings.
        /// Loaded settings are published on SettingsCompleteChangedObs.
        /// </summary>
        public SettingsLoadResult LoadCompleteSettings(string completeSettings, string defaultSettings)
        {
            var errors = new List<Exception>();
            try
            {
                var root = XDocument.Parse(completeSettings).Root;
                XElement defaults = null;
                if (!string.IsNullOrWhiteSpace(defaultSettings))
                {
                    try
                    {
                        defaults = XDocument.Parse(defaultSettings).Root;
                    }
                    catch (Exception e)
                    {
                        errors.Add(e);
                    }
                }

                var complete = ParseComplete(root, defaults);
                _settingsCompleteChangedSubj.OnNext(complete);
                return new SettingsLoadResult(new SettingsResult(true, errors), completeSettings);
            }
            catch (Exception e)
            {
                errors.Add(e);
                return new SettingsLoadResult(new SettingsResult(false, errors), completeSettings);
            }
        }

        private static SettingsBasic ParseBasic(XElement root)
        {
            return new SettingsBasic
            {
                SoftwareID = (string)root.Element("SoftwareID"),
                ClientVersion = (string)root.Element("ClientVersion"),
                LogDir = (string)root.Element("LogDir"),
                ConfigLocation = ToUri((string)root.Element("ConfigLocation")),
                DefaultConfigLocation = ToUri((string)root.Element("DefaultConfigLocation")),
                DynamicModulesDirectoryPath = ToUri((string)root.Element("DynamicModulesDirectoryPath")),
                DynamicModulesUpdateDirectoryPath = ToUri((string)root.Element("DynamicModulesUpdateDirectoryPath")),
                DynamicModulesDeletedPath = ToUri((string)root.Element("DynamicModulesDeletedPath")),
                DefaultServerCommunicator = ParseHighLevel(root.Element("DefaultServerCommunicator")),
                ServerCommunicatorLowLevelModules = ParseModules<CommunicationLowLevelSettings>(root.Element("ServerCommunicatorLowLevelModules")),
                ClickOnceUpdater = root.Element("ClickOnceUpdater") == null ? null : new UpdaterClickOnceSettings { Timing = ParseRepeat(root.Element("ClickOnceUpdater")) },
                DisableAdministrativeTools = (bool?)root.Element("DisableAdministrativeTools") ?? false,
                Profiler = (string)root.Element("Profiler"),
                AlwaysOnTop = (bool?)root.Element("AlwaysOnTop") ?? false,
                DisplaysInUse = (int?)root.Element("DisplaysInUse") ?? 1
            };
        }

        private SettingsComplete ParseComplete(XElement root, XElement defaults)
        {
            Func<string, XElement> section = name => root.Element(name) ?? defaults?.Element(name);

            var info = section("Info");
            var mediaList = (section("MediaList")?.Elements("Medium") ?? Enumerable.Empty<XElement>()).Select(ParseMedium).ToList();
            var media = (section("Media")?.Elements("Module") ?? Enumerable.Empty<XElement>()).Select(m => new MModuleSettings
            {
                Type = (string)m.Attribute("Type"),
                Id = (string)m.Attribute("Id"),
                Content = new ContentStructureSettings<MediumSettings>(m.Elements("Use").Select(u => mediaList.FirstOrDefault(ms => ms.Id == (string)u.Attribute("Medium"))).Where(ms => ms != null).ToList())
            }).ToList();
            var controller = section("VisualController");
            var logParams = section("LogParams");

            return new SettingsComplete
            {
                Info = new SettingsInfo
                {
                    Created = ToDate((string)info?.Attribute("Created")) ?? DateTime.Now,
                    Source = (string)info?.Attribute("Source"),
                    Version = (string)info?.Attribute("Version")
                },
                BasicSettings = Settings.Basic,
                CommunicatorHighLevel = ParseHighLevel(section("CommunicatorHighLevel")),
                CommunicationsLowLevel = ParseModules<CommunicationLowLevelSettings>(section("CommunicationsLowLevel")),
                IOs = (section("IOs")?.Elements("Module") ?? Enumerable.Empty<XElement>())
                    .Select(m => new IOSettings((string)m.Attribute("Type"), (string)m.Attribute("Id"), ToNode(m.Element("Settings")))).ToList(),
                Logics = ParseModules<LogicSettings>(section("Logics")),
                Media = media,
                MediaList = mediaList,
                Tasks = (section("Tasks")?.Elements("Task") ?? Enumerable.Empty<XElement>()).Select(ParseTask).ToList(),
                Updaters = (section("Updaters")?.Elements("Updater") ?? Enumerable.Empty<XElement>())
                    .Select(u => new UpdaterSettings { Id = (string)u.Attribute("Id"), Timing = ParseRepeat(u) }).ToList(),
                VisualController = controller == null ? null : new ControllerSettings(
                    (string)controller.Attribute("Type"),
                    (string)controller.Attribute("Id"),
                    ToNode(controller.Element("Settings")),
                    controller.Elements("Display").ToDictionary(
                        d => new DisplayInfo((string)d.Attribute("Id"), (bool?)d.Attribute("Primary")),
                        d => (IContentStructureSettings<MModuleSettings>)new ContentStructureSettings<MModuleSettings>(
                            d.Elements("Use").Select(u => media.FirstOrDefault(m => m.Id == (string)u.Attribute("Module"))).Where(m => m != null).ToList())),
                    (int?)controller.Attribute("Version") ?? 1),
                LogParams = logParams == null ? null : new LogParamsSettings
                {
                    Type = (string)logParams.Attribute("Type"),
                    Frequency = (int?)logParams.Attribute("Frequency") ?? 0,
                    ApiKey = (string)logParams.Attribute("ApiKey")
                },
                ContentTasks = ToNode(section("ContentTasks")),
                ContentTasksComplete = ToNode(section("ContentTasksComplete")),
                Behavior = ToNode(section("Behavior"))
            };
        }

        private static CommunicationHighLevelSettings ParseHighLevel(XElement element)
        {
            if (element == null)
                return null;

            return new CommunicationHighLevelSettings
            {
                Type = (string)element.Attribute("Type"),
                Id = (string)element.Attribute("Id"),
                Address = ToUri((string)element.Attribute("Address")),
                SettingsDownloaderLowLevelModuleName = (string)element.Attribute("SettingsDownloader"),
                CheckForUpdatesLowLevelModuleName = (string)element.Attribute("CheckForUpdates"),
                MessageReporterLowLevelModuleName = (string)element.Attribute("MessageReporter")
            };
        }

        private static List<T> ParseModules<T>(XElement element) where T : SettingsBase, new()
        {
            return (element?.Elements("Module") ?? Enumerable.Empty<XElement>())
                .Select(m => new T { Type = (string)m.Attribute("Type"), Id = (string)m.Attribute("Id") })
                .ToList();
        }

        private static MediumSettings ParseMedium(XElement element)
        {
            var medium = new MediumSettings
            {
                Id = (string)element.Attribute("Id"),
                Name = (string)element.Attribute("Name"),
                FileName = (string)element.Attribute("FileName"),
                UriPath = ToUri((string)element.Attribute("UriPath")),
                MimeType = (string)element.Attribute("MimeType"),
                Hash = (string)element.Attribute("Hash"),
                Md5 = (string)element.Attribute("Md5"),
                Stretch = (string)element.Attribute("Stretch"),
                Transparency = ToDouble((string)element.Attribute("Transparency")),
                Volume = ToDouble((string)element.Attribute("Volume")),
                DefaultLength = ToTimeSpan((string)element.Attribute("DefaultLength"))
            };
            foreach (var parameter in element.Elements("Parameter"))
                medium.Parameters.Add((string)parameter.Attribute("Name"), (string)parameter.Attribute("Value"));
            return medium;
        }

        private static TaskSettings ParseTask(XElement element)
        {
            TaskSettings.OutDatedRunCall outdatedRun;
            return new TaskSettings((string)element.Attribute("Type"), (string)element.Attribute("Id"))
            {
                OutdatedRun = Enum.TryParse((string)element.Attribute("OutdatedRun"), true, out outdatedRun) ? outdatedRun : TaskSettings.OutDatedRunCall.DoNothing,
                TotalRunsLimit = (long?)element.Attribute("TotalRunsLimit"),
                TimeTable = element.Elements("Run").Select(r => new RunDefinition(ParseRepeat(r), ToTimeSpan((string)r.Attribute("Duration")))).ToList()
            };
        }

        /// <summary>
        /// A timing from the attributes Start, End (dates), Interval (a time span) and RepeatCount.
        /// </summary>
        private static RepeatDefinition ParseRepeat(XElement element)
        {
            return new RepeatDefinition(
                ToDate((string)element.Attribute("Start")),
                ToDate((string)element.Attribute("End")),
                ToTimeSpan((string)element.Attribute("Interval")),
                (long?)element.Attribute("RepeatCount"));
        }

        /// <summary>
        /// An element as a settings node: its value when it has no child elements, else its
        /// children; null for no element.
        /// </summary>
        private static SettingsNode ToNode(XElement element)
        {
            if (element == null)
                return null;
            return element.HasElements
                ? new SettingsNode(element.Name.LocalName, element.Elements().Select(ToNode).ToList())
                : new SettingsNode(element.Name.LocalName, element.Value);
        }

        private static Uri ToUri(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : new Uri(Path.GetFullPath(text));
        }

        private static DateTime? ToDate(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? (DateTime?)null : DateTime.Parse(text, CultureInfo.InvariantCulture);
        }

        private static TimeSpan? ToTimeSpan(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? (TimeSpan?)null : TimeSpan.Parse(text, CultureInfo.InvariantCulture);
        }

        private static double? ToDouble(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? (double?)null : double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}

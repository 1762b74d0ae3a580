// Stand-in for the built-in server communicator module HighLevelCommunicator, and through it for
// the server, which are not part of this repository. It serves a folder of this machine, named by
// the settings' Address (a file Uri of the folder):
//   settings.xml  the complete settings: they answer RequestSettingsAsync (and are also published
//                 on SettingsReceived, as the client relies on), and each change of the
//                 file after ConnectAsync publishes its new text on SettingsReceived;
//   commands/     command files *.xml, <Command Name="restart"><Param Name="arg0" Value="..."/>
//                 </Command>: each publishes a ClientCommand on CommandReceived and is deleted;
//   responses/    SendCommandResponseAsync writes <CommandName>_<time>.xml here;
//   modules/      files Type_Version.dll answer CheckForUpdatesAsync and are copied by DownloadModule.
// DownloadData fetches a medium's UriPath (a file, or http/https) to the save path. The folders are
// watched with FileSystemWatchers; a slow poll catches what a watcher misses, and command files
// wait in the folder until someone subscribes to CommandReceived.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Kiwi.Client.Common.Shared.Networking;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Kiwi.Client.Modules.Interfaces.Communicators;
using Kiwi.Client.Modules.Interfaces.Communicators.Interfaces;
using Kiwi.Client.Modules.Interfaces.Communicators.Types;
using Kiwi.Client.StandIns;

namespace Kiwi.Client.Module
{
    [ClientModuleExport(typeof(IClientCommunicationHighLevelModule), TYPE, VERSION, typeof(HighLevelCommunicator))]
    public class HighLevelCommunicator : StandInModule<CommunicationHighLevelModuleSettings>, IClientCommunicationHighLevelModule
    {
        internal const string TYPE = "HighLevelCommunicator";
        internal const string VERSION = "1.0.0";

        private const string SETTINGS_FILE = "settings.xml";
        private const string COMMANDS_FOLDER = "commands";
        private const string RESPONSES_FOLDER = "responses";
        private const string MODULES_FOLDER = "modules";

        private const int SCAN_DELAY_MS = 200;     // after a change, give the writer time to finish
        private const int POLL_PERIOD_MS = 5000;   // catches what the watchers miss
        private const int READ_ATTEMPTS = 10;
        private const int READ_RETRY_MS = 100;
        private static readonly TimeSpan BROKEN_COMMAND_AGE = TimeSpan.FromSeconds(30);

        private readonly Subject<Unit> _connectedSubj = new Subject<Unit>();
        private readonly Subject<Unit> _disconnectedSubj = new Subject<Unit>();
        private readonly Subject<string> _settingsReceivedSubj = new Subject<string>();
        private readonly Subject<Unit> _settingsFailedSubj = new Subject<Unit>();
        private readonly Subject<ClientCommand> _commandReceivedSubj = new Subject<ClientCommand>();

        private readonly object _connectionLock = new object();
        private readonly object _scanLock = new object();
        private volatile bool _connected;
        private volatile Timer _scanTimer;
        private List<FileSystemWatcher> _watchers;
        private string _root;
        private string _lastSettingsText;

        public HighLevelCommunicator()
            : base(TYPE, VERSION)
        {
        }

        public IObservable<Unit> Connected => _connectedSubj;
        public IObservable<Unit> Disconnected => _disconnectedSubj;
        public IObservable<string> SettingsReceived => _settingsReceivedSubj;
        public IObservable<Unit> SettingsFailed => _settingsFailedSubj;
        public IObservable<ClientCommand> CommandReceived => _commandReceivedSubj;

        private string SettingsPath => Path.Combine(_root, SETTINGS_FILE);
        private string CommandsPath => Path.Combine(_root, COMMANDS_FOLDER);
        private string ResponsesPath => Path.Combine(_root, RESPONSES_FOLDER);
        private string ModulesPath => Path.Combine(_root, MODULES_FOLDER);

        protected override InitResult OnInit(CommunicationHighLevelModuleSettings settings)
        {
            var root = ServerFolder(settings);
            if (root == null)
                return InitResult.FAIL;

            _root = root;
            return InitResult.OK;
        }

        protected override InitResult OnApplyNewSettings(CommunicationHighLevelModuleSettings settings)
        {
            var root = ServerFolder(settings);
            if (root == null)
                return InitResult.FAIL;
            if (root == _root)
                return InitResult.OK;

            var wasConnected = _connected;
            StopWatching();
            _root = root;
            if (wasConnected)
                Connect();
            return InitResult.OK;
        }

        protected override void OnUnload()
        {
            StopWatching();
        }

        public Task ConnectAsync()
        {
            return Task.Run(() => Connect());
        }

        public Task Disconnect()
        {
            StopWatching();
            return Task.CompletedTask;
        }

        public Task<string> RequestSettingsAsync()
        {
            return Task.Run(() =>
            {
                string text = null;
                try
                {
                    if (_root == null)
                        Log(LogCriteria.Type.Error, "HighLevelCommunicator: modul neni inicializovan, settings nelze nacist.");
                    else if (!File.Exists(SettingsPath))
                        Log(LogCriteria.Type.Warning, "HighLevelCommunicator: server nema settings: " + SettingsPath);
                    else
                        text = ReadWithRetry(SettingsPath, t => t);
                }
                catch (Exception e)
                {
                    Log(LogCriteria.Type.Error, e, "HighLevelCommunicator: settings se nepodarilo precist: " + SettingsPath);
                }

                if (text == null)
                {
                    _settingsFailedSubj.OnNext(Unit.Default);
                    return null;
                }

                lock (_scanLock)
                    _lastSettingsText = text;
                _settingsReceivedSubj.OnNext(text);
                return text;
            });
        }

        public Task SendCommandResponseAsync(ClientCommandResp resp)
        {
            return Task.Run(() =>
            {
                if (resp == null)
                    return;
                try
                {
                    Directory.CreateDirectory(ResponsesPath);
                    var now = DateTime.Now;
                    new XDocument(new XElement("CommandResponse",
                        new XAttribute("CommandName", resp.CommandName ?? string.Empty),
                        new XAttribute("Success", resp.Success),
                        new XAttribute("Time", now.ToString("yyyy-MM-dd HH:mm:ss.fff")),
                        new XElement("Message", resp.Message ?? string.Empty))).Save(ResponseFilePath(resp.CommandName, now));
                }
                catch (Exception e)
                {
                    Log(LogCriteria.Type.Error, e, "HighLevelCommunicator: odpoved na prikaz " + resp.CommandName + " se nepodarilo zapsat.");
                    throw;
                }
            });
        }

        public Task<List<ModuleUpdateDefinition>> CheckForUpdatesAsync(List<string> requiredModules, Dictionary<string, List<string>> availableVersions = null)
        {
            return Task.Run(() =>
            {
                var updates = new List<ModuleUpdateDefinition>();
                try
                {
                    if (requiredModules == null || _root == null || !Directory.Exists(ModulesPath))
                        return updates;

                    var offered = OfferedModules();
                    foreach (var type in requiredModules.Where(t => t != null).Distinct())
                    {
                        var newest = offered.Where(m => m.Type == type).OrderByDescending(m => m.Version).FirstOrDefault();
                        if (newest == null)
                            continue;

                        List<string> available = null;
                        availableVersions?.TryGetValue(type, out available);

                        UpdateState state;
                        if (available == null || available.Count == 0)
                            state = UpdateState.NewModule;
                        else if (available.Select(ParseVersion).Where(v => v != null).All(v => newest.Version > v))
                            state = UpdateState.NewVersion;
                        else
                            continue;

                        updates.Add(new ModuleUpdateDefinition(type, newest.VersionText, Md5Of(newest.Path), new Uri(newest.Path), state));
                    }
                }
                catch (Exception e)
                {
                    Log(LogCriteria.Type.Error, e, "HighLevelCommunicator: chyba pri hledani aktualizaci modulu v " + ModulesPath);
                }
                return updates;
            });
        }

        /// <summary>
        /// Copies the module file to savePath, the file path the module is to be saved as.
        /// </summary>
        public DownloadResult<bool> DownloadModule(ModuleUpdateDefinition required, Uri savePath)
        {
            var progress = new Subject<DownloadState>();
            var task = Task.Run(() =>
            {
                try
                {
                    if (required?.DownloadLocation == null || savePath == null)
                        throw new ArgumentException("Chybi umisteni modulu nebo cesta pro ulozeni.");

                    Fetch(required.DownloadLocation, savePath.LocalPath, progress);
                    return true;
                }
                catch (Exception e)
                {
                    Log(LogCriteria.Type.Error, e, "HighLevelCommunicator: modul se nepodarilo stahnout: " + required?.ModuleType + " " + required?.ModuleVersion + " (" + required?.DownloadLocation + ")");
                    progress.OnNext(new DownloadState(true, null, null));
                    return false;
                }
                finally
                {
                    progress.OnCompleted();
                }
            });
            return new DownloadResult<bool>(task, progress);
        }

        /// <summary>
        /// Fetches the medium to savePath, the file path the medium is to be saved as. Without a
        /// savePath the medium is played from where it is (streams): nothing is fetched.
        /// </summary>
        public DownloadResult<Medium> DownloadData(MediumSettings required, Uri savePath)
        {
            var progress = new Subject<DownloadState>();
            var task = Task.Run(() =>
            {
                try
                {
                    if (required?.UriPath == null)
                        throw new ArgumentException("Medium nema UriPath.");

                    if (savePath != null)
                        Fetch(required.UriPath, savePath.LocalPath, progress);
                    else
                        progress.OnNext(new DownloadState(true, 100, TimeSpan.Zero));

                    return new Medium(required.Id, required.Name, savePath ?? required.UriPath, required.MimeType, required.Hash,
                        required.Stretch, required.Transparency, required.Volume, required.DefaultLength, required.Parameters);
                }
                catch (Exception e)
                {
                    Log(LogCriteria.Type.Error, e, "HighLevelCommunicator: medium se nepodarilo stahnout: " + required?.Name + " (" + required?.UriPath + ")");
                    progress.OnNext(new DownloadState(true, null, null));
                    return null;
                }
                finally
                {
                    progress.OnCompleted();
                }
            });
            return new DownloadResult<Medium>(task, progress);
        }

        private string ServerFolder(CommunicationHighLevelModuleSettings settings)
        {
            var address = settings.Settings?.Address;
            if (address == null || !address.IsAbsoluteUri || !address.IsFile)
            {
                Log(LogCriteria.Type.Error, "HighLevelCommunicator: adresa serveru neni slozka (file Uri): " + address);
                return null;
            }
            return address.LocalPath;
        }

        private void Connect()
        {
            lock (_connectionLock)
            {
                if (_connected)
                    return;
                if (_root == null)
                {
                    Log(LogCriteria.Type.Error, "HighLevelCommunicator: modul neni inicializovan, nelze se pripojit.");
                    return;
                }

                try
                {
                    Directory.CreateDirectory(CommandsPath);
                    Directory.CreateDirectory(ResponsesPath);
                    Directory.CreateDirectory(ModulesPath);
                    lock (_scanLock)
                        _lastSettingsText = File.Exists(SettingsPath) ? ReadWithRetry(SettingsPath, t => t) : null;

                    _watchers = new List<FileSystemWatcher> { Watch(_root, SETTINGS_FILE), Watch(CommandsPath, "*.xml") };
                    _scanTimer = new Timer(_ => Scan(), null, SCAN_DELAY_MS, POLL_PERIOD_MS);
                    _connected = true;
                }
                catch (Exception e)
                {
                    Log(LogCriteria.Type.Error, e, "HighLevelCommunicator: nepodarilo se pripojit ke slozce serveru " + _root);
                    DisposeWatching();
                    return;
                }
            }
            _connectedSubj.OnNext(Unit.Default);
        }

        private void StopWatching()
        {
            bool wasConnected;
            lock (_connectionLock)
            {
                wasConnected = _connected;
                _connected = false;
                DisposeWatching();
            }
            if (wasConnected)
                _disconnectedSubj.OnNext(Unit.Default);
        }

        private void DisposeWatching()
        {
            if (_watchers != null)
            {
                foreach (var watcher in _watchers)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                _watchers = null;
            }
            _scanTimer?.Dispose();
            _scanTimer = null;
        }

        private FileSystemWatcher Watch(string folder, string filter)
        {
            var watcher = new FileSystemWatcher(folder, filter)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            watcher.Created += OnFolderChanged;
            watcher.Changed += OnFolderChanged;
            watcher.Renamed += OnFolderChanged;
            watcher.Error += (sender, e) => ScheduleScan();
            watcher.EnableRaisingEvents = true;
            return watcher;
        }

        private void OnFolderChanged(object sender, FileSystemEventArgs e)
        {
            ScheduleScan();
        }

        /// <summary>
        /// Moves the next scan to shortly after the last change, so that a file being written is
        /// read once it is complete.
        /// </summary>
        private void ScheduleScan()
        {
            try
            {
                _scanTimer?.Change(SCAN_DELAY_MS, POLL_PERIOD_MS);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Scan()
        {
            lock (_scanLock)
            {
                if (!_connected)
                    return;

                try
                {
                    CheckSettingsFile();
                }
                catch (Exception e)
                {
                    Log(LogCriteria.Type.Error, e, "HighLevelCommunicator: settings se nepodarilo precist: " + SettingsPath);
                }

                try
                {
                    ReceiveCommands();
                }
                catch (Exception e)
                {
                    Log(LogCriteria.Type.Error, e, "HighLevelCommunicator: chyba pri cteni prikazu z " + CommandsPath);
                }
            }
        }

        private void CheckSettingsFile()
        {
            if (!File.Exists(SettingsPath))
            {
                _lastSettingsText = null;
                return;
            }

            var text = ReadWithRetry(SettingsPath, t => t);
            if (text == _lastSettingsText)
                return;

            _lastSettingsText = text;
            _settingsReceivedSubj.OnNext(text);
        }

        private void ReceiveCommands()
        {
            // The commands wait in the folder until someone listens.
            if (!_commandReceivedSubj.HasObservers)
                return;

            var files = new DirectoryInfo(CommandsPath).GetFiles("*.xml").OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name);
            foreach (var file in files)
            {
                ClientCommand command;
                try
                {
                    command = ReadWithRetry(file.FullName, ParseCommand);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is XmlException || e is FormatException)
                {
                    // Maybe still being written: it is tried again later, and given up when old.
                    if (DateTime.UtcNow - file.LastWriteTimeUtc > BROKEN_COMMAND_AGE)
                    {
                        Log(LogCriteria.Type.Error, e, "HighLevelCommunicator: vadny prikaz, mazu ho: " + file.FullName);
                        TryDelete(file.FullName);
                    }
                    continue;
                }

                // A command that cannot be deleted is not published, or it would come again.
                if (TryDelete(file.FullName))
                    _commandReceivedSubj.OnNext(command);
            }
        }

        private static ClientCommand ParseCommand(string text)
        {
            var root = XDocument.Parse(text).Root;
            var name = (string)root?.Attribute("Name");
            if (root?.Name.LocalName != "Command" || string.IsNullOrEmpty(name))
                throw new FormatException("Prikaz musi byt element Command s atributem Name.");

            var parameters = new Dictionary<string, string>();
            foreach (var param in root.Elements("Param"))
            {
                var key = (string)param.Attribute("Name");
                if (key != null)
                    parameters[key] = (string)param.Attribute("Value") ?? param.Value;
            }
            return new ClientCommand(name, parameters);
        }

        /// <summary>
        /// Reads and parses a file, trying again for a while when the file is locked or not yet
        /// complete.
        /// </summary>
        private static T ReadWithRetry<T>(string path, Func<string, T> parse)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var reader = new StreamReader(stream))
                        return parse(reader.ReadToEnd());
                }
                catch (Exception e) when (attempt < READ_ATTEMPTS && !(e is FileNotFoundException)
                    && (e is IOException || e is UnauthorizedAccessException || e is XmlException))
                {
                    Thread.Sleep(READ_RETRY_MS);
                }
            }
        }

        private bool TryDelete(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                Log(LogCriteria.Type.Error, e, "HighLevelCommunicator: soubor nelze smazat: " + path);
                return false;
            }
        }

        private string ResponseFilePath(string commandName, DateTime time)
        {
            var name = string.IsNullOrEmpty(commandName) ? "response" : commandName;
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');

            var baseName = name + "_" + time.ToString("yyyyMMdd-HHmmss-fff");
            var path = Path.Combine(ResponsesPath, baseName + ".xml");
            for (var i = 1; File.Exists(path); i++)
                path = Path.Combine(ResponsesPath, baseName + "-" + i + ".xml");
            return path;
        }

        private List<OfferedModule> OfferedModules()
        {
            var offered = new List<OfferedModule>();
            foreach (var path in Directory.GetFiles(ModulesPath, "*.dll"))
            {
                var name = Path.GetFileNameWithoutExtension(path);
                var separator = name.LastIndexOf('_');
                if (separator <= 0)
                    continue;

                var versionText = name.Substring(separator + 1);
                var version = ParseVersion(versionText);
                if (version != null)
                    offered.Add(new OfferedModule(name.Substring(0, separator), versionText, version, path));
            }
            return offered;
        }

        /// <summary>
        /// A version with its missing parts as zeros, so that 1.0 and 1.0.0.0 compare equal.
        /// </summary>
        private static Version ParseVersion(string text)
        {
            if (!Version.TryParse(text, out var v))
                return null;
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        private static string Md5Of(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private static void Fetch(Uri source, string targetPath, IObserver<DownloadState> progress)
        {
            if (source.IsFile)
            {
                using (var input = File.OpenRead(source.LocalPath))
                    Save(input, input.Length, targetPath, progress);
            }
            else if (source.Scheme == Uri.UriSchemeHttp || source.Scheme == Uri.UriSchemeHttps)
            {
                var request = (HttpWebRequest)WebRequest.Create(source);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var input = response.GetResponseStream())
                    Save(input, response.ContentLength >= 0 ? response.ContentLength : (long?)null, targetPath, progress);
            }
            else
            {
                throw new NotSupportedException("Nepodporovane umisteni: " + source);
            }
        }

        /// <summary>
        /// Writes the data beside the target first and moves it there when complete, so that a
        /// broken download never looks like a saved file.
        /// </summary>
        private static void Save(Stream input, long? length, string targetPath, IObserver<DownloadState> progress)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            var partPath = targetPath + ".part";
            try
            {
                var started = DateTime.UtcNow;
                var buffer = new byte[81920];
                long done = 0;
                var lastPercent = -1;
                using (var output = File.Create(partPath))
                {
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        done += read;
                        if (length > 0)
                        {
                            var percent = (int)(done * 100 / length.Value);
                            if (percent != lastPercent)
                            {
                                lastPercent = percent;
                                progress.OnNext(new DownloadState(false, percent, Remaining(started, done, length.Value)));
                            }
                        }
                    }
                }

                if (File.Exists(targetPath))
                    File.Delete(targetPath);
                File.Move(partPath, targetPath);
                progress.OnNext(new DownloadState(true, 100, TimeSpan.Zero));
            }
            catch
            {
                if (File.Exists(partPath))
                    File.Delete(partPath);
                throw;
            }
        }

        private static TimeSpan? Remaining(DateTime started, long done, long length)
        {
            if (done <= 0)
                return null;
            var elapsed = DateTime.UtcNow - started;
            return TimeSpan.FromTicks((long)(elapsed.Ticks * (double)(length - done) / done));
        }

        private class OfferedModule
        {
            public string Type { get; }
            public string VersionText { get; }
            public Version Version { get; }
            public string Path { get; }

            public OfferedModule(string type, string versionText, Version version, string path)
            {
                Type = type;
                VersionText = versionText;
                Version = version;
                Path = path;
            }
        }
    }
}

/*
 * Downloads plugin modules and media files for the client through an exchangeable communication
 * module, checks them with MD5, and puts them in local folders. The single-item DownloadModule and
 * DownloadData calls each return a task plus a progress stream. Their list overloads call them
 * once per item, relay each item's progress into a subject created up front, and block until every
 * task finishes. Media already on disk is reused when CheckLocalFile accepts it. Zipped media is
 * extracted into a components folder, with .enc entries decrypted. DoMigration copies files from a
 * flat content folder to the locations that the current settings map them to.
 */
namespace Kiwi.Client.Client
{
    using Ionic.Zip;

    using Kiwi.Client.Common;
    using Kiwi.Client.Common.Attributes;
    using Kiwi.Client.Common.Attributes.Enums;
    using Kiwi.Client.Common.Interfaces;
    using Kiwi.Client.Common.Shared.Networking;
    using Kiwi.Client.Common.Utils;
    using Kiwi.Client.Configuration;
    using Kiwi.Client.Configuration.Confman;
    using Kiwi.Client.Configuration.Enums.Paths;
    using Kiwi.Client.Configuration.Types.Log;
    using Kiwi.Client.Configuration.Types.Settings;
    using Kiwi.Client.Modules.Events;
    using Kiwi.Client.Modules.Events.Events;
    using Kiwi.Client.Modules.Interfaces.Base.Types;
    using Kiwi.Client.Modules.Interfaces.Communicators.Interfaces;
    using Kiwi.Client.Modules.Interfaces.Communicators.Types;


    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reactive.Subjects;
    using System.Security.Cryptography;
    using System.Threading.Tasks;
    using System.Web;
    using System.Xml;

    public class DownloadManager
    {
        private const string ENCRYPTION_KEY = "CHANGEME";

        /// <summary>
        /// Created lazily by the Instance getter on first access and shared by every caller
        /// afterwards.
        /// </summary>
        private static DownloadManager instance;

        public static DownloadManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DownloadManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// Must be set before anything can be downloaded. Most download paths check it for null and
        /// then return empty or false results instead.
        /// </summary>
        public IClientCommunicationHighLevelModule CommunicationModule { get; set; }

        private object _lockObject;

        private DownloadManager()
        {
            _lockObject = new object();
        }

        /// <summary>
        /// Delegates to the communication module when one is set. Otherwise it returns a
        /// thread-pool task whose result is an empty list, so callers see no updates rather than an
        /// error.
        /// </summary>
        public Task<List<ModuleUpdateDefinition>> CheckForModuleUpdates(List<string> requiredModules, Dictionary<string, List<string>> availableVersions)
        {
            if (CommunicationModule != null)
            {
                return CommunicationModule.CheckForUpdatesAsync(requiredModules, availableVersions);
            }
            return Task.Factory.StartNew(() => new List<ModuleUpdateDefinition>());
        }

        /// <summary>
        /// Downloads one module into the loose-updates folder and, once it is verified, moves it
        /// into the target folder. The returned task wraps the module's own download task and
        /// yields true only when the download succeeded, the MD5 matched and the move did not
        /// throw. The observable is the module's progress stream, passed through unchanged.
        /// </summary>
        public Tuple<Task<bool>, IObservable<DownloadState>> DownloadModule(ModuleUpdateDefinition requiredModule, Uri targetFolderPath, Uri looseUpdatesFolderPath)
        {

            if (CommunicationModule != null)
            {
                // The module type and version give a fixed name, e.g. type "Player" and version
                // "2.1" give "Player_2.1.dll". The same name is used in both folders, so a newer
                // download of the same version replaces the older one.
                string fileName = requiredModule.ModuleType + "_" + requiredModule.ModuleVersion + ".dll";
                Uri downSavePath = new Uri(Path.Combine(looseUpdatesFolderPath.LocalPath, fileName));

                DownloadResult<bool> result = CommunicationModule.DownloadModule(requiredModule, downSavePath);
                Task<bool> downloadingTask = result.Task;
                IObservable<DownloadState> observablePercentage = result.State;

                return new Tuple<Task<bool>, IObservable<DownloadState>>(Task.Factory.StartNew(() =>
                    {
                        // Blocks a thread-pool thread until the communication module's download
                        // completes.
                        bool success = downloadingTask.Result;
                        if (success)
                        {
                            string hash;
                            using (MD5 md5 = MD5.Create())
                            using (var stream = File.OpenRead(downSavePath.LocalPath))
                            {
                                // Produces lowercase hex without separators. For example, bytes AB
                                // 01 give "AB-01" from BitConverter and then "ab01". The
                                // comparison below is exact string equality, so the expected Hash
                                // must be in the same lowercase form.
                                hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
                            }
                            if (requiredModule.Hash == hash)
                            {
                                Uri nextPath = new Uri(Path.Combine(targetFolderPath.LocalPath, fileName));

                                try
                                {
                                    // File.Move throws when the destination exists. An existing
                                    // module file is therefore overwritten by a copy, and the
                                    // download is deleted afterwards.
                                    if (File.Exists(nextPath.LocalPath))
                                    {
                                        File.Copy(downSavePath.LocalPath, nextPath.LocalPath, true);
                                        File.Delete(downSavePath.LocalPath);
                                    }
                                    else
                                    {
                                        File.Move(downSavePath.LocalPath, nextPath.LocalPath);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failed move or copy is logged and reported as false. The
                                    // verified download may still be left in the loose-updates
                                    // folder.
                                    LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Error, e, "Nepodarilo se presunout stazeny modul: " + requiredModule.ModuleType + ", v. " + requiredModule.ModuleVersion + ".");
                                    success = false;
                                }
                            }
                            else
                            {
                                LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Error, "Chybne stazeny modul: " + requiredModule.ModuleType + ", v. " + requiredModule.ModuleVersion + " (loc: " + requiredModule.DownloadLocation + ").");
                                // A file whose hash does not match is removed so it cannot be
                                // picked up later. No move is attempted.
                                File.Delete(downSavePath.LocalPath);
                                success = false;
                            }
                        }
                        return success;
                    }), observablePercentage);
            }

            LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Warning, "Neni mozne stahnout <" + requiredModule.ModuleType + "(" + requiredModule.ModuleVersion + ")> z " + requiredModule.DownloadLocation.OriginalString + ", protoze neni nastaven HighLevel modul pro komunikaci.");
            // Without a communication module the task resolves to false. The subject never emits,
            // so progress subscribers simply receive nothing.
            return new Tuple<Task<bool>, IObservable<DownloadState>>(Task.Factory.StartNew(() => false), new Subject<DownloadState>());
        }

        /// <summary>
        /// Batch version of the single-module download. Results and progress streams are keyed by
        /// the definition objects themselves, so a list holding the same definition twice makes
        /// ToDictionary throw ArgumentException synchronously.
        /// </summary>
        public Tuple<Task<Dictionary<ModuleUpdateDefinition, bool>>, Dictionary<ModuleUpdateDefinition, IObservable<DownloadState>>> DownloadModule(List<ModuleUpdateDefinition> requiredModules, Uri targetFolderPath, Uri looseUpdatesFolderPath)
        {

            if (CommunicationModule != null)
            {
                if (requiredModules != null && requiredModules.Count > 0)
                {
                    // The subjects are created before the task starts. This lets the caller
                    // subscribe to every module's progress immediately, even though the inner
                    // downloads begin later on the thread pool.
                    Dictionary<ModuleUpdateDefinition, Subject<DownloadState>> obs =
                       requiredModules.ToDictionary(d => d, _ => new Subject<DownloadState>());
                    return new Tuple<Task<Dictionary<ModuleUpdateDefinition, bool>>, Dictionary<ModuleUpdateDefinition, IObservable<DownloadState>>>(
                        Task.Factory.StartNew(() =>
                        {
                            Dictionary<ModuleUpdateDefinition, Task<bool>> dict = new Dictionary<ModuleUpdateDefinition, Task<bool>>();

                            foreach (ModuleUpdateDefinition reqM in requiredModules)
                            {
                                Tuple<Task<bool>, IObservable<DownloadState>> result = DownloadModule(reqM, targetFolderPath, looseUpdatesFolderPath);
                                dict.Add(reqM, result.Item1);
                                // Only OnNext values are relayed. Completion and errors of the
                                // inner progress stream are not passed to the outer subject.
                                result.Item2.Subscribe(mus => obs[reqM].OnNext(mus));
                            }

                            // Waits on each download task in turn. The outer task therefore
                            // completes only after every module has finished or failed.
                            return dict.ToDictionary(k => k.Key, v => v.Value.Result);
                        }), obs.ToDictionary(k => k.Key, v => v.Value as IObservable<DownloadState>));
                }

                // With a communication module present but a null or empty list, the result is an
                // empty dictionary and no progress streams.
                return new Tuple<Task<Dictionary<ModuleUpdateDefinition, bool>>, Dictionary<ModuleUpdateDefinition, IObservable<DownloadState>>>(Task.Factory.StartNew(() => new Dictionary<ModuleUpdateDefinition, bool>()), new Dictionary<ModuleUpdateDefinition, IObservable<DownloadState>>());
            }

            // Without a communication module, every requested module is reported as false. A null
            // list gives an empty result instead of throwing.
            return new Tuple<Task<Dictionary<ModuleUpdateDefinition, bool>>, Dictionary<ModuleUpdateDefinition, IObservable<DownloadState>>>(
                Task.Factory.StartNew(() => requiredModules == null ?
                new Dictionary<ModuleUpdateDefinition, bool>() :
                requiredModules.ToDictionary(o => o, _ => false)), new Dictionary<ModuleUpdateDefinition, IObservable<DownloadState>>());
        }

        /// <summary>
        /// Moves files from a flat content folder into the locations derived from the current
        /// settings. A file is copied only if its decoded name matches the last URI segment of some
        /// medium that the settings use. Every source file that is examined is deleted afterwards,
        /// whether it was migrated or not. Any exception ends the whole migration with a logged
        /// error, and files handled before that point stay copied or deleted.
        /// </summary>
        public void DoMigration(Uri contentFolderPath, SettingsComplete settingsComplete)
        {
            try
            {
                if (contentFolderPath == null || !Directory.Exists(contentFolderPath.LocalPath))
                {
                    return;
                }

                var files = Directory.GetFiles(contentFolderPath.LocalPath);

                List<MediumSettings> settingsList = new List<MediumSettings>();
                List<string> skipThis = new List<string>();

                UriToPathMapper m = new UriToPathMapper(contentFolderPath.LocalPath);

                // Collects the distinct MediumSettings used across all media. The cast requires
                // UsedContent to be a List, otherwise InvalidCastException ends the migration
                // through the outer catch.
                settingsComplete.Media.ForEach(proc =>
                {
                    if (proc.Content != null && proc.Content.UsedContent != null)
                    {
                        ((List<MediumSettings>)proc.Content.UsedContent).ForEach(i =>
                        {
                            if (!settingsList.Contains(i))
                            {
                                settingsList.Add(i);
                            }
                        });
                    }
                });

                if (files.Length > 0)
                {
                    foreach (string file in files)
                    {
                        int count;

                        try
                        {
                            // Counts files whose name without extension contains this file's name
                            // without extension. For example, with "a.mp4" and "a_1.mp4", "a.mp4"
                            // gives 2 (it is skipped and remembered), while "a_1.mp4" gives 1. A
                            // name without a dot, in this file or any other, makes Substring
                            // throw, and the file is skipped and kept.
                            count = files.Count(i => i.Substring(0, i.LastIndexOf('.')).Contains(file.Substring(0, file.LastIndexOf('.'))));
                        }
                        catch
                        {
                            continue;
                        }

                        if (count == 1)
                        {
                            var uri = new Uri(HttpUtility.UrlDecode(file));
                            // Catches the longer variant from the example, "a_1.mp4", because its
                            // stem contains the remembered "a". skipThis only holds files already
                            // visited, so this check depends on the order GetFiles returns.
                            if (skipThis.Any(li => file.Substring(0, file.LastIndexOf('.')).Contains(li.Substring(0, li.LastIndexOf('.')))))
                            {
                                LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Notice, "Migrace - " + file + " : byly nalezeny podobne soubory se sufixem, pravdepodobne doslo k nekorektnimu stahnuti, nemigruji!");
                            }
                            else
                            {
                                // A literal plus is escaped to %2b first, so the following
                                // UrlDecode keeps it as a plus instead of turning it into a space.
                                string decodedUri = HttpUtility.UrlDecode(uri.Segments.Last().Replace("+", "%2b"));
                                // The first setting whose decoded last URI segment equals the file
                                // name wins. Settings without a UriPath are ignored.
                                var setting = settingsList.Where(li => li.UriPath != null && HttpUtility.UrlDecode(li.UriPath.Segments.Last()).Equals(decodedUri)).FirstOrDefault();
                                if (setting != null)
                                {
                                    string next = m.UriToPath(setting.UriPath);
                                    // The mapped target may lie in a subfolder that does not exist
                                    // yet. An existing file there is overwritten.
                                    Directory.CreateDirectory(Path.GetDirectoryName(next));
                                    File.Copy(file, next, true);
                                    LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Notice, "Migrace - " + file + " : soubor uspesne namigrovan na umisteni " + next);
                                }
                                else
                                {
                                    LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Notice, "Migrace - " + file + " : soubor nebyl nalezen v aktualnim settings, nemigruji!");
                                }
                            }
                        }
                        else
                        {
                            skipThis.Add(file);
                            LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Notice, "Migrace - " + file + " : byly nalezeny podobne soubory se sufixem, pravdepodobne doslo k nekorektnimu stahnuti, nemigruji!");
                        }

                        // Reached for migrated, ambiguous and unmatched files alike. Only files
                        // skipped by the earlier continue remain in the folder.
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Error, ex, "Chyba pri migraci dat v DownloadManager");
            }
        }

        /// <summary>
        /// Returns a Medium for one setting, either from a valid local copy or by downloading it. A
        /// null setting yields a task whose result is null.
        /// </summary>
        public DownloadResult<Medium> DownloadData(MediumSettings required, Uri targetFolderPath)
        {
            // These MIME types are handed to the communication module with no local path, so
            // nothing is stored on disk. Without a module the result is null.
            if (required != null && (required.MimeType == "application/vlc"
                || required.MimeType == "application/x-kiwi-sattv"))
            {
                return CommunicationModule?.DownloadData(required, null) ?? new DownloadResult<Medium>(Task.Factory.StartNew(() => (Medium)null), new Subject<DownloadState>());
            }

            if (required != null)
            {
                UriToPathMapper m = new UriToPathMapper(targetFolderPath.LocalPath);
                var path = m.UriToPath(required.UriPath);

                Uri nextPath;

                // Subtitles are stored in the application-local "subtitles" folder rather than
                // under the target folder. An XML file with the same name plus ".xml" is written
                // next to them, holding one element per parameter. Failures here are only logged.
                // If the failure comes after path is reassigned, path still points at the
                // subtitles folder.
                if (required.MimeType == "image/vnd.dvb.subtitle" || required.MimeType == "text/srt")
                {
                    try
                    {
                        if (!Directory.Exists(PathDirectory.GetFolderPath(KnownFolder.ApplicationLocal, "subtitles")))
                        {
                            Directory.CreateDirectory(PathDirectory.GetFolderPath(KnownFolder.ApplicationLocal, "subtitles"));
                        }

                        path = PathDirectory.GetFolderPath(KnownFolder.ApplicationLocal, Path.Combine("subtitles", HttpUtility.UrlDecode(required.UriPath.Segments.Last())));

                        XmlDocument xmlDoc = new XmlDocument();
                        XmlNode docNode = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                        xmlDoc.AppendChild(docNode);

                        XmlNode productsNode = xmlDoc.CreateElement("subtitleInfo");
                        xmlDoc.AppendChild(productsNode);

                        if (required.Parameters != null)
                            foreach (var kvp in required.Parameters.AsDictionary())
                            {
                                // Parameter keys become element names, so a key that is not a
                                // valid XML name makes CreateElement throw and lands in the catch
                                // above.
                                XmlNode address = xmlDoc.CreateElement(kvp.Key);
                                address.AppendChild(xmlDoc.CreateTextNode(kvp.Value));
                                productsNode.AppendChild(address);
                            }

                        xmlDoc.Save(PathDirectory.GetFolderPath(KnownFolder.ApplicationLocal, Path.Combine("subtitles", HttpUtility.UrlDecode(required.UriPath.Segments.Last()) + ".xml")));
                    }
                    catch (System.Exception ex)
                    {
                        LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Warning, ex);
                    }
                }

                try
                {
                    // If the mapped path cannot form an absolute Uri, the medium is requested from
                    // the communication module with no local path.
                    nextPath = new Uri(path);
                }
                catch
                {
                    return CommunicationModule.DownloadData(required, null);
                }

                // A missing or stale local copy leads to a download to the mapped path. The
                // finished Medium then goes through UnzipMedium, so zipped content ends up
                // extracted.
                if (!CheckLocalFile(required, nextPath))
                {
                    if (CommunicationModule != null)
                    {
                        DownloadResult<Medium> downloadResult = CommunicationModule.DownloadData(required, nextPath);
                        return new DownloadResult<Medium>(Task.Factory.StartNew(() => UnzipMedium(downloadResult.Task.Result)),
                                       downloadResult.State);
                    }

                    LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Warning, "Neni mozne stahnout <" + required.Name + "(" + required.Id + ")> z " + required.UriPath.OriginalString + ", protoze neni nastaven HighLevel modul pro komunikaci.");
                    return new DownloadResult<Medium>(Task.Factory.StartNew(() => (Medium)null), new Subject<DownloadState>());
                }
                else
                {
                    // The local file is accepted: the Medium points at it directly. The progress
                    // subject is empty because nothing is downloaded.
                    Medium med = new Medium(required.Id, required.Name, nextPath, required.MimeType,
                                    required.Hash, required.Stretch, required.Transparency, required.Volume, required.DefaultLength,
                                    required.Parameters);

                    return new DownloadResult<Medium>(Task.Factory.StartNew(() => med), new Subject<DownloadState>());
                }
            }

            return new DownloadResult<Medium>(Task.Factory.StartNew(() => (Medium)null), new Subject<DownloadState>());
        }

        /// <summary>
        /// Returns true when the file at downSavePath can be used as is. A missing file is always
        /// false. Web and dll-bar media with an Md5 are judged only by that hash. Other media are
        /// revalidated against the server only when the "checkFile" parameter is true. Errors while
        /// checking are logged and leave the answer at true, so a local file is kept when the check
        /// itself fails.
        /// </summary>
        private bool CheckLocalFile(MediumSettings required, Uri downSavePath)
        {
            bool exists = File.Exists(downSavePath.LocalPath);

            if (exists)
            {
                try
                {
                    if (required.MimeType == "application/x-kiwi-web-1" || required.MimeType == "application/x-kiwi-dll-bar-1")
                    {
                        if (!string.IsNullOrEmpty(required.Md5))
                        {
                            byte[] checkSum = null;
                            MD5 md5 = MD5.Create();
                            using (var stream = File.OpenRead(downSavePath.LocalPath))
                            {
                                checkSum = md5.ComputeHash(stream);
                            }

                            string hash = BitConverter.ToString(checkSum).Replace("-", "").ToLower();
                            if (required.Md5 != hash)
                            {
                                LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Error, "Medium hash nesedi: " + required.MimeType + ", lokalni: " + hash + ", vzdaleny: " + required.Md5);
                                // A changed file also invalidates the image cache, so stale images
                                // built from the old content are not reused.
                                EventBus.Instance.SendEvent<InvalidateImageCacheEvent>(GetType().ToString(), "DownloadManager", "1.0.0.0", new InvalidateImageCacheEvent());
                                exists = false;
                            }

                            // Returns here, so for these types a set Md5 makes the checkFile
                            // revalidation below irrelevant.
                            return exists;
                        }
                    }

                    if (required.Parameters != null && required.Parameters.ContainsKey("checkFile") && required.Parameters.GetAsBoolean("checkFile"))
                    {
                        WebRequest request = WebRequest.Create(required.UriPath);
                        WebResponse response = null;
                        try
                        {
                            request.AuthenticationLevel = System.Net.Security.AuthenticationLevel.None;

                            // A HEAD request fetches only the headers, which are enough to compare
                            // the server copy with the local file without downloading it.
                            request.Method = "HEAD";
                            response = request.GetResponse();
                            if (response.Headers.AllKeys.ToList().Contains("Last-Modified"))
                            {
                                DateTime serverResponse = DateTime.Parse(response.Headers["Last-Modified"]);
                                // The local file counts as stale when its last write time is
                                // earlier than the server's Last-Modified value. Last-Modified is
                                // preferred; the ETag is consulted only when it is missing.
                                if (File.GetLastWriteTime(downSavePath.LocalPath) < serverResponse)
                                {
                                    exists = false;
                                }
                            }
                            else if (response.Headers.AllKeys.ToList().Contains("ETag"))
                            {
                                string etag = response.Headers["ETag"].ToString();
                                byte[] checkSumLocal = null;

                                if (etag != null)
                                {
                                    MD5 md5 = MD5.Create();
                                    using (var stream = File.OpenRead(downSavePath.LocalPath))
                                    {
                                        checkSumLocal = md5.ComputeHash(stream);
                                    }

                                    Console.WriteLine("etag: {0} | local md5: {1}", etag, BitConverter.ToString(checkSumLocal).Replace("-", "").ToLower());

                                    // The ETag is compared as an MD5 digest after removing quotes
                                    // and lowercasing. For example, "\"AB01\"" becomes "ab01" and
                                    // must equal the local hex digest. A weak or non-MD5 ETag
                                    // never matches, so the file is treated as stale.
                                    if (etag.Replace("\"", "").ToLower() != BitConverter.ToString(checkSumLocal).Replace("-", "").ToLower())
                                    {
                                        EventBus.Instance.SendEvent<InvalidateImageCacheEvent>(GetType().ToString(), "DownloadManager", "1.0.0.0", new InvalidateImageCacheEvent());
                                        exists = false;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            LoggerManager.Instance.Logger?.Error(this, e);
                        }
                        finally
                        {
                            if (response != null)
                                response.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    LoggerManager.Instance.Logger?.Error(this, e);
                }
            }

            return exists;
        }

        /// <summary>
        /// Batch version of DownloadData with the same pattern as the batch module download. A null
        /// list throws ArgumentNullException and a duplicate setting throws ArgumentException, both
        /// synchronously, before any task starts. The outer task completes after every item's task
        /// has finished.
        /// </summary>
        public Tuple<Task<Dictionary<MediumSettings, Medium>>, Dictionary<MediumSettings, IObservable<DownloadState>>> DownloadData(List<MediumSettings> requiredResources, Uri targetFolderPath)
        {
            Dictionary<MediumSettings, Subject<DownloadState>> obs = requiredResources.ToDictionary(d => d, _ => new Subject<DownloadState>());
            return new Tuple<Task<Dictionary<MediumSettings, Medium>>, Dictionary<MediumSettings, IObservable<DownloadState>>>(
                Task.Factory.StartNew(() =>
                {
                    Dictionary<MediumSettings, Task<Medium>> dict = new Dictionary<MediumSettings, Task<Medium>>();

                    foreach (MediumSettings item in requiredResources)
                    {
                        DownloadResult<Medium> result = DownloadData(item, targetFolderPath);
                        dict.Add(item, result.Task);
                        // Only OnNext values are relayed, as in the module batch. The per-item
                        // subjects never complete.
                        result.State.Subscribe(dwns => obs[item].OnNext(dwns));
                    }

                    return dict.ToDictionary(k => k.Key, v => v.Value.Result);
                }), obs.ToDictionary(k => k.Key, v => v.Value as IObservable<DownloadState>));
        }

        /// <summary>
        /// Turns a downloaded zip into an extracted folder and returns a Medium pointing at that
        /// folder. Null, non-zip media and zipped dll-bar media are returned unchanged. The folder
        /// is named after the file without ".zip", e.g. "...\media\clip_12.zip" gives "clip_12",
        /// extracted under components in the application-local folder. Extraction errors are logged
        /// inside ExtractArchive, so the Medium is still redirected to the folder.
        /// </summary>
        [RevisedAttribute(RevisionCondition.NiceToHave, "Vycisteno, pridano reseni dekryptovani. Nekterou logiku jsem radeji nemenil.", Author.Vojtech, "2016-10-24")]
        private static Medium UnzipMedium(Medium medium)
        {
            if (medium == null)
            {
                return null;
            }
            string extension = Path.GetExtension(medium.Location.LocalPath);
            if (string.IsNullOrEmpty(extension) || extension.ToLower() != ".zip")
            {
                return medium;
            }
            if (medium.MimeType == "application/x-kiwi-dll-bar-1")
            {
                return medium;
            }

            // IndexOf finds the first ".zip" in the path, and LastIndexOf finds the last
            // separator. The text between them is the folder name.
            int indexOfZip = medium.Location.LocalPath.IndexOf(".zip", StringComparison.InvariantCultureIgnoreCase);
            int indexOfToken = medium.Location.LocalPath.LastIndexOf(Path.DirectorySeparatorChar.ToString(), StringComparison.InvariantCultureIgnoreCase);
            string fileNameWithUnderscore = medium.Location.LocalPath.Remove(indexOfZip).Remove(0, indexOfToken + 1);

            string targetPath = Path.Combine(PathDirectory.GetFolderPath(KnownFolder.ApplicationLocal), "components", fileNameWithUnderscore);

            ExtractArchive(medium.Location.LocalPath, targetPath);

            medium =
                new Medium(
                    medium.Id,
                    medium.Name,
                    new Uri(targetPath),
                    medium.MimeType,
                    medium.Hash,
                    medium.Stretch,
                    medium.Transparency,
                    medium.Volume,
                    medium.Defaultlength,
                    medium.Parameters);

            return medium;
        }

        /// <summary>
        /// Extracts every entry, overwriting existing files, and decrypts each .enc entry right
        /// after it is written. An exception stops the remaining entries and is only logged.
        /// </summary>
        private static void ExtractArchive(string source, string destination)
        {
            try
            {
                using (ZipFile archive = ZipFile.Read(source))
                {
                    foreach (ZipEntry entry in archive)
                    {
                        entry.Extract(destination, ExtractExistingFileAction.OverwriteSilently);
                        CheckForDecryption(destination, entry.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerManager.Instance.Logger.LogClientMsg(typeof(DownloadManager), Configuration.Types.Log.LogCriteria.Type.Warning, ex, "ExtractArchive error");
            }
        }

        /// <summary>
        /// Decrypts an extracted ".enc" file into the same path without its last four characters,
        /// e.g. "video.mp4.enc" becomes "video.mp4". The extension test is case-sensitive. The .enc
        /// file itself is left in place. Failures are logged and the plain file may then be
        /// missing.
        /// </summary>
        private static void CheckForDecryption(string destinationFolder, string filename)
        {
            if (Path.GetExtension(filename) != ".enc")
                return;

            string sourcePath = Path.Combine(destinationFolder, filename);
            string destinationPath = sourcePath.Substring(0, sourcePath.Length - 4);

            try
            {
                // Clears the plaintext path before decrypting, so a previous extraction's file
                // does not block writing the new one.
                SafelyDelete(destinationPath);
                Crypto.DecryptFile(sourcePath, destinationPath, ENCRYPTION_KEY);
            }
            catch (Exception ex)
            {
                LoggerManager.Instance.Logger.LogClientMsg(typeof(DownloadManager), Configuration.Types.Log.LogCriteria.Type.Warning, ex, "CheckForDecryption error");
            }
        }

        /// <summary>
        /// Frees a path before a new file is written there. It tries to delete the file and, if the
        /// file still exists afterwards, renames it to "~" plus its name in the same folder. Any
        /// older "~" file is removed first because File.Move fails when its destination exists.
        /// Each step goes through Defensive.Try.
        /// </summary>
        private static void SafelyDelete(string destination)
        {
            var renFile = Path.Combine(Path.GetDirectoryName(destination) ?? string.Empty, "~" + Path.GetFileName(destination));

            if (File.Exists(destination))
            {
                Defensive.Try(() => File.Delete(destination));
            }

            if (File.Exists(renFile))
            {
                Defensive.Try(() => File.Delete(renFile));
            }

            if (File.Exists(destination))
            {
                Defensive.Try(() => File.Move(destination, renFile));
            }
        }
    }
}

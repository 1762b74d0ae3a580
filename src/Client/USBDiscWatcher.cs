/*
 * Watches Windows volume-change events through WMI. When a volume arrives, it publishes a
 * DriveDetectedData on an observable for each required file name found inside a platform update
 * ZIP. Start registers the wanted file name, always adds default.json, and creates the watcher
 * under _lockObj. Stop detaches and disposes the watcher under the same lock, and Start calls Stop
 * first, so a restart replaces the earlier watcher. Events arrive on the watcher's thread and flow
 * into OnDeviceArrival, which opens the archives with DotNetZip and pushes every match to
 * DriveDetectedObs subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Management;
using Ionic.Zip;
using Kiwi.Client.Client.Modules;
using System.Reactive.Subjects;

namespace Kiwi.Client.Client
{
    /// <summary>
    /// Diky detekci je sledovano pripojeni usb disku a tudiz umozneno pripojit platformu pomoci usb disku
    /// - ie. update
    /// </summary>
    public class USBDiscWatcher
    {
        #region Singleton

        private static USBDiscWatcher instance;

        public static USBDiscWatcher Instance
        {
            get
            {
                if (instance == null)
                    instance = new USBDiscWatcher();

                return instance;
            }
        }

        #endregion

        /// <summary>
        /// A plain Rx subject: all subscribers share it, and items sent before someone subscribes
        /// are not replayed.
        /// </summary>
        private Subject<DriveDetectedData> DriveDetectedSubj { get; set; }

        public IObservable<DriveDetectedData> DriveDetectedObs()
        {
            return DriveDetectedSubj;
        }

        /// <summary>
        /// One match: the drive name from WMI, the required file name that was found, and the
        /// archive holding it; ZipFile stays null when built with the two-argument constructor.
        /// </summary>
        public class DriveDetectedData
        {
            /// <summary>
            /// USB disk drive path
            /// </summary>
            public string Drive { get; private set; }
            /// <summary>
            /// File path found on the USB drive
            /// </summary>
            public string MustContainFilePath { get; private set; }

            /// <summary>
            /// ZIP file found on the USB drive
            /// </summary>
            public string ZipFile { get; private set; }

            public DriveDetectedData(string drive, string mustContainFilePath)
            {
                Drive = drive;
                MustContainFilePath = mustContainFilePath;
            }
            public DriveDetectedData(string drive, string mustContainFilePath, string zipFile)
            {
                Drive = drive;
                MustContainFilePath = mustContainFilePath;
                ZipFile = zipFile;
            }
        }

        /// <summary>
        /// Guards creation and disposal of watcher and additions to mustContainFile.
        /// </summary>
        private object _lockObj;

        private ManagementEventWatcher watcher;

        /// <summary>
        /// Pokud je v zip souboru taky obsazena datova zlozka, tak se uzivateli nabidne se vybere jaky soubor bude pouzit pro update
        /// </summary>
        private List<string> mustContainFile;


        /// <summary>
        /// Vytvori očekávací frontu k vyhledávání nového USB zařízení
        /// </summary>
        private USBDiscWatcher()
        {
            _lockObj = new object();
            watcher = null;
            mustContainFile = new List<string>();
            DriveDetectedSubj = new Subject<DriveDetectedData>();
        }

        /// <summary>
        /// Vytvori očekávací frontu k vyhledávání nového USB zařízení
        /// </summary>
        /// <param name="MustContainFile">obsah pozadovaneho zip souboru</param>
        public Task Start(string MustContainFile = "")
        {
            // Stop is waited on before the new task is queued, so the old watcher is disposed
            // before a new one is created.
            if (watcher != null)
            {
                Stop().Wait();
            }

            return Task.Factory.StartNew(() =>
            {
                lock (_lockObj)
                {
                    // Names accumulate across calls and are never removed, so restarting with
                    // another name still matches the earlier ones; duplicates are skipped.
                    if (!mustContainFile.Contains(MustContainFile))
                    {
                        mustContainFile.Add(MustContainFile);
                    }

                    if (!mustContainFile.Contains("default.json"))
                    {
                        mustContainFile.Add("default.json");
                    }

                    watcher = new ManagementEventWatcher();
                    // The query takes every volume change event; filtering by event type happens
                    // in the handler.
                    WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent");
                    watcher.Query = query;
                    watcher.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);
                    watcher.Start();
                }
            });
        }

        private void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            String driveName = (string)e.NewEvent["DriveName"];
            UInt16 eventType = (UInt16)e.NewEvent["EventType"];
            // Only event type 2 leads to OnDeviceArrival; every other type is ignored.
            if (eventType == 2)
            {
                OnDeviceArrival(driveName);
            }
        }

        private void OnDeviceArrival(string drive)
        {
            if(mustContainFile != null && mustContainFile.Count > 0)
            {
                // Archives are visited in descending name order; for example,
                // 2_platform_update.zip is read before 1_platform_update.zip.
                foreach( var zipFile in Directory.GetFiles(drive + "\\", "*_platform_update.zip").ToList().OrderByDescending(i=>i))
                {
                    bool alreadyFired = false;
                    using (ZipFile zip = ZipFile.Read(zipFile))
                    {
                        // Each required name is looked up as an entry under the kiwi-platform/
                        // folder, and each one found is published separately; an archive holding
                        // both default.json and a second required file sends two events.
                        mustContainFile.Where(p => zip.EntryFileNames.Contains("kiwi-platform/" + p)).ToList()
                            .ForEach(p =>
                            {
                                DriveDetectedSubj.OnNext(new DriveDetectedData(drive, p, zipFile));
                                alreadyFired = true;
                            });
                    }
                    // Stops after the first archive that produced any match, so archives later in
                    // the order are not opened.
                    if (alreadyFired)
                    {
                        break;
                    }
                }
            }
            else{
                // With no required names, a bare notice carrying only the drive is published.
                DriveDetectedSubj.OnNext(new DriveDetectedData(drive, string.Empty));
            }
        }

        /// <summary>
        /// A failure while detaching or disposing is logged as info and leaves watcher set.
        /// </summary>
        public Task Stop()
        {
            return Task.Factory.StartNew(() =>
            {
                lock (_lockObj)
                {
                    if (watcher != null)
                    {
                        try
                        {
                            watcher.EventArrived -= new EventArrivedEventHandler(watcher_EventArrived);
                            watcher.Dispose();
                            watcher = null;
                        }
                        catch (Exception e)
                        {
                            LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Info, e, "Chyba pri USBwatcher.Stop - nepodarilo se dispose objektu.");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The finalizer blocks until Stop's task has run, releasing the WMI watcher if one still
        /// exists.
        /// </summary>
        ~USBDiscWatcher()
        {
            Stop().Wait();
        }
    }
}

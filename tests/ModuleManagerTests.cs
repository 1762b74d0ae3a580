using System;
using System.IO;
using System.Reflection;
using Kiwi.Client.Client;
using Kiwi.Client.Client.Modules;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.StartupJobs;
using Kiwi.Client.Module;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Kiwi.Client.Modules.Interfaces.Communicators;
using Kiwi.Client.Modules.Interfaces.Communicators.Interfaces;
using Kiwi.Client.Modules.Interfaces.Tasks.Interfaces;
using Xunit;

namespace Kiwi.Client.Tests
{
    /// <summary>
    /// A second version of Task.Restart, exported from a copy of this test assembly put into a
    /// module folder.
    /// </summary>
    [ClientModuleExport(typeof(IClientTaskModule), "Task.Restart", "2.0.0", typeof(RestartV2))]
    public class RestartV2 : Restart
    {
    }

    public class ModuleManagerTests
    {
        private readonly MemoryLogDevice _log = TestSupport.UseMemoryLogger();
        private readonly SettingsBasic _basic;

        public ModuleManagerTests()
        {
            PathDirectory.DataRoot = TestSupport.NewTempDir();
            Assert.True(SettingsManager.Instance.LoadBasicSettings(SettingsManager.CreateDefaultBasicSettingsString()).Result.Result.OK);
            _basic = SettingsManager.Instance.Settings.Basic;
        }

        private string ModulesDir => _basic.DynamicModulesDirectoryPath.LocalPath;

        /// <summary>
        /// A new start of the program: the next use of ModuleManager.Instance makes it anew.
        /// </summary>
        private static ModuleManager Start()
        {
            typeof(ModuleManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return ModuleManager.Instance;
        }

        private string AddModuleFolder(string name, Assembly assembly)
        {
            var folder = Path.Combine(ModulesDir, name);
            Directory.CreateDirectory(folder);
            File.Copy(assembly.Location, Path.Combine(folder, Path.GetFileName(assembly.Location)));
            return folder;
        }

        [Fact]
        public void FolderModules_AreLoadedAndHandedOutByTypePreferringAskedVersion()
        {
            AddModuleFolder("Stubs", typeof(Restart).Assembly);
            AddModuleFolder("RestartV2", typeof(RestartV2).Assembly);

            var manager = Start();

            Assert.Equal(new[] { "1.0.0", "2.0.0" }, manager.AvailableModuleVersions["Task.Restart"]);
            Assert.Equal(new[] { "1.0.0" }, manager.AvailableModuleVersions["HighLevelCommunicator"]);
            Assert.IsType<RestartV2>(manager.GetModule<IClientTaskModule>("Task.Restart", "r", "2.0.0"));
            Assert.IsType<Restart>(manager.GetModule<IClientTaskModule>("Task.Restart", "r", "1.0.0"));
            Assert.IsType<Restart>(manager.GetModule<IClientTaskModule>("Task.Restart", "r", "3.0.0"));
            var first = manager.GetModule(typeof(IClientTaskModule), "Task.Shutdown", "s");
            Assert.Equal("Task.Shutdown", first.ModuleType);
            Assert.NotSame(first, manager.GetModule(typeof(IClientTaskModule), "Task.Shutdown", "s"));
            Assert.Null(manager.GetModule<IClientTaskModule>("Task.Missing", "m"));
            Assert.False(File.Exists(Path.Combine(ModulesDir, "Stubs.delete")));
            Assert.False(File.Exists(Path.Combine(ModulesDir, "RestartV2.delete")));
        }

        [Fact]
        public void EmptyOrBrokenFolder_IsMarkedAndMovedOutOnNextStart_UpdateFileMovedIn()
        {
            Directory.CreateDirectory(Path.Combine(ModulesDir, "Empty"));
            Directory.CreateDirectory(Path.Combine(ModulesDir, "Broken"));
            File.WriteAllText(Path.Combine(ModulesDir, "Broken", "Broken.dll"), "not an assembly");

            Start();

            Assert.True(File.Exists(Path.Combine(ModulesDir, "Empty.delete")));
            Assert.True(File.Exists(Path.Combine(ModulesDir, "Broken.delete")));
            Assert.True(_log.Contains("nebyl nalezen zadny modul"));

            var updates = _basic.DynamicModulesUpdateDirectoryPath.LocalPath;
            Directory.CreateDirectory(updates);
            File.WriteAllText(Path.Combine(updates, "Task.Restart_2.0.0.dll"), "update");

            Start();

            var deleted = _basic.DynamicModulesDeletedPath.LocalPath;
            Assert.True(Directory.Exists(Path.Combine(deleted, "Empty")));
            Assert.True(File.Exists(Path.Combine(deleted, "Broken", "Broken.dll")));
            Assert.False(Directory.Exists(Path.Combine(ModulesDir, "Empty")));
            Assert.Equal("update", File.ReadAllText(Path.Combine(ModulesDir, "Task.Restart_2.0.0.dll")));
            Assert.Empty(Directory.GetFiles(updates));
        }

        [Fact]
        public void SetServerCommunicator_PublishesAndConnectsNewOne_UnloadsOld()
        {
            var manager = Start();
            var settings = new CommunicationHighLevelModuleSettings(_basic.DefaultServerCommunicator, null, null, null, LoggerManager.Instance.Logger, _basic.SoftwareID, _basic.ClientVersion);
            IClientCommunicationHighLevelModule published = null;
            var connected = false;
            manager.ServerCommunicatorChangedObs().Subscribe(m =>
            {
                published = m;
                m.Connected.Subscribe(_ => connected = true);
            });

            manager.SetServerCommunicator(settings);

            Assert.NotNull(published);
            Assert.Same(published, manager.ServerCommunicator);
            Assert.Equal(ModuleState.Initialized, published.State);
            Assert.True(TestSupport.WaitFor(() => connected));

            manager.SetServerCommunicator(null);

            Assert.Equal(ModuleState.Unloaded, published.State);
            Assert.Null(manager.ServerCommunicator);
        }

        [Fact]
        public void RequiredModulesAdd_CollectsTypesOfSettingsWithoutRepeats()
        {
            var manager = Start();

            manager.RequiredModulesAdd(_basic);
            manager.RequiredModulesAdd("HighLevelCommunicator");
            manager.RequiredModulesAdd(new System.Collections.Generic.List<string> { "Task.Restart", "Task.Restart", "HighLevelCommunicator" });

            Assert.Equal(new[] { "HighLevelCommunicator", "Task.Restart" }, manager.RequiredModules);
        }

        [Fact]
        public void ModuleProviderJob_HandsModuleRequestsToModuleManager()
        {
            Start();
            var provider = new ModuleProviderJob();
            provider.Startup();
            var keyboard = new KeyboardJob();

            keyboard.Process(null);
            keyboard.Shutdown();
            provider.Shutdown();

            Assert.True(_log.Contains("KeyboardClientModule: Init (id=KiwiClient_KeyboardClientModule"));
            Assert.True(_log.Contains("KeyboardClientModule: Unload"));
        }
    }
}

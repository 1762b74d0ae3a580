using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Kiwi.Client.Client;
using Kiwi.Client.Client.Modules;
using Kiwi.Client.Common.Shared.SystemInfo;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Interfaces;
using Kiwi.Client.Configuration.Types;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.StartupJobs;
using Kiwi.Client.Modules.Interfaces.Base;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Kiwi.Client.Modules.Interfaces.Communicators.Interfaces;
using Kiwi.Client.Modules.Interfaces.IO.Interfaces;
using Kiwi.Client.Modules.Interfaces.IO.Settings;
using Xunit;

namespace Kiwi.Client.Tests
{
    public class MainProgramTests
    {
        private readonly MemoryLogDevice _log = TestSupport.UseMemoryLogger();

        public MainProgramTests()
        {
            if (SettingsManager.Instance.Settings.Basic != null)
                return;
            PathDirectory.DataRoot = TestSupport.NewTempDir();
            SettingsManager.Instance.LoadBasicSettings(SettingsManager.CreateDefaultBasicSettingsString()).Wait();
        }

        [Fact]
        public void KeyboardJob_LoadsKeyboardModuleOnce_AndUnloadsItAtShutdown()
        {
            var provider = new ModuleProviderJob();
            provider.Startup();
            var job = new KeyboardJob();

            job.Process(new SettingsComplete());
            job.Process(new SettingsComplete());
            job.Shutdown();
            provider.Shutdown();

            Assert.Single(_log.Messages, m => m.Contains("KeyboardClientModule: Init (id=KiwiClient_KeyboardClientModule"));
            Assert.True(_log.Contains("KeyboardClientModule: Unload"));
        }

        [Fact]
        public void AdministrativeToolsJob_LoadsWithProfilerUnlessDisabled_UnloadingFirstAndAtShutdown()
        {
            var modules = new List<RecordingIOModule>();
            var previous = ModuleSupplier.Instance.ClientModuleRequestHandler;
            ModuleSupplier.Instance.ClientModuleRequestHandler = (t, type, id) =>
            {
                var module = new RecordingIOModule(type);
                modules.Add(module);
                return module;
            };
            try
            {
                var job = new AdministrativeToolsJob();
                job.Process(new SettingsBasic { Profiler = "cpu" });
                job.Process(new SettingsBasic { Profiler = "memory" });
                Assert.Equal(new[] { 1, 0 }, modules.Select(m => m.Unloads));
                job.Shutdown();
                job.Process(new SettingsBasic { Profiler = "io" });
                job.Process(new SettingsBasic { Profiler = "io", DisableAdministrativeTools = true });
                job.Shutdown();
            }
            finally
            {
                ModuleSupplier.Instance.ClientModuleRequestHandler = previous;
            }

            Assert.Equal(new[] { "cpu", "memory", "io" }, modules.Select(m => m.Profiler));
            Assert.All(modules, m => Assert.Equal("AdministrativeTools", m.Type));
            Assert.All(modules, m => Assert.Equal(1, m.Unloads));
        }

        [Fact]
        public void VisualControllerJob_MapsDisplaysOntoPrimaryAndSecondaryScreen()
        {
            Assert.True(TwoScreens.Value, "Xvfb with two screens did not start");
            var layout = new[] { new DisplayInfo("main", true), new DisplayInfo("side", false), new DisplayInfo("display2", null), new DisplayInfo("DISPLAY1", null) }
                .ToDictionary(d => d, d => (IContentStructureSettings<MModuleSettings>)new ContentStructureSettings<MModuleSettings>(new List<MModuleSettings> { new MModuleSettings { Id = d.Id } }));

            var screens = (Dictionary<ScreenInfo, IContentStructureSettings<MModuleSettings>>)typeof(VisualControllerJob).GetMethod("CreateScreenLayout", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { layout });

            var shownOn = screens.ToDictionary(e => e.Value.UsedContent.Single().Id, e => e.Key.Primary);
            Assert.Equal(new Dictionary<string, bool> { ["main"] = true, ["side"] = false, ["display2"] = false, ["DISPLAY1"] = true }, shownOn);
        }

        [Fact]
        public void VisualControllerJob_FallsBackToModernControllerWithSameIdAndInnerSettings()
        {
            var inner = new object();
            var layout = new Dictionary<DisplayInfo, IContentStructureSettings<MModuleSettings>>();
            var settings = new SettingsComplete { VisualController = new ControllerSettings("NoSuchController", "screen-7", inner, layout, 3) };
            var modernController = new RecordingLoadedModule("ModernController");
            var args = new object[] { settings, null };

            // The request for ModernController lands on a recording entry put first in ModuleManager's
            // modules: the stand-in itself must not be created under Mono.
            var loading = Field(ModuleManager.Instance, "_loading");
            var modules = (List<ILoadedModule>)Field(loading, "_loadedModules");
            lock (Field(loading, "_loadedModulesLock"))
                modules.Insert(0, modernController);
            try
            {
                typeof(VisualControllerJob).GetMethod("LoadController", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new VisualControllerJob(), args);
            }
            finally
            {
                lock (Field(loading, "_loadedModulesLock"))
                    modules.Remove(modernController);
            }

            Assert.Equal(1, modernController.Requests);
            var chosen = (ControllerSettings)args[1];
            Assert.Equal(("ModernController", "screen-7", 1), (chosen.Type, chosen.Id, chosen.Version));
            Assert.Same(inner, chosen.InnerModuleSettings);
            Assert.Same(layout, chosen.AppLayout);
            Assert.True(_log.Contains("Nenalezen Controller modul, nacitam ModernController."));
        }

        [Fact]
        public void GeneralCompleteSettingsJob_ReconfiguresSameCommunicatorAndReplacesAnother()
        {
            var job = new GeneralCompleteSettingsJob();
            IClientCommunicationHighLevelModule Process(string id)
            {
                var server = TestSupport.NewTempDir();
                Assert.True(job.Process(new SettingsComplete
                {
                    Info = new SettingsInfo(),
                    BasicSettings = SettingsManager.Instance.Settings.Basic,
                    CommunicatorHighLevel = new CommunicationHighLevelSettings { Type = "HighLevelCommunicator", Id = id, Address = new Uri(server) }
                }));
                return ModuleManager.Instance.ServerCommunicator;
            }

            var first = Process("A");
            var reconfigured = Process("A");
            var replaced = Process("B");
            ModuleManager.Instance.SetServerCommunicator(null);

            Assert.Same(first, reconfigured);
            Assert.NotSame(first, replaced);
            Assert.Equal(ModuleState.Unloaded, first.State);
            Assert.Equal("B", replaced.ModuleId);
        }

        private static object Field(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// An X server with two screens (the first primary) for System.Windows.Forms.Screen, which
        /// reads them once per process.
        /// </summary>
        private static readonly Lazy<bool> TwoScreens = new Lazy<bool>(() =>
        {
            var display = Enumerable.Range(70, 100).First(n => !File.Exists($"/tmp/.X{n}-lock") && !File.Exists($"/tmp/.X11-unix/X{n}"));
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", $":{display} +xinerama -screen 0 1280x720x24 -screen 1 800x600x24 -nolisten tcp -terminate")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            xvfb.BeginErrorReadLine();
            xvfb.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { if (!xvfb.HasExited) xvfb.Kill(); };
            Environment.SetEnvironmentVariable("DISPLAY", ":" + display);
            return TestSupport.WaitFor(() => File.Exists($"/tmp/.X11-unix/X{display}")) && !xvfb.HasExited;
        });

        private class RecordingLoadedModule : ILoadedModule
        {
            public RecordingLoadedModule(string type) => Type = type;
            public string Type { get; }
            public string Version => "1.0.0";
            public System.Type RuntimeType => null;
            public int Requests { get; private set; }

            public IClientModuleBase CreateInstance()
            {
                Requests++;
                return null;
            }
        }

        private class RecordingIOModule : IClientIOModule
        {
            public RecordingIOModule(string type) => Type = type;
            public string Type { get; }
            public string Profiler { get; private set; }
            public int Unloads { get; private set; }
            public string ModuleType => Type;
            public string ModuleVersion => "1.0.0";
            public string ModuleId { get; private set; }
            public ModuleState State => ModuleState.Unloaded;
            public IObservable<StateChange> StateChangedObs => null;

            public InitResult Init(IOModuleSettings settings)
            {
                var node = (SettingsNode)settings.Settings.Settings;
                Profiler = node.Children.Single(c => c.Name == "profiler").Value;
                ModuleId = settings.Id;
                return InitResult.OK;
            }

            public InitResult ApplyNewSettings(IOModuleSettings settings) => InitResult.OK;
            public void Unload() => Unloads++;
        }
    }
}

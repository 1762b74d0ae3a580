// Stand-in for the built-in visual controller module ModernController, which is not part of this
// repository: instead of the player's windows and media, StartAsync shows one plain, empty Window
// (on the dispatcher of the WPF application, if there is one) as MainWindow and then announces it
// with PlayerWindowReadyEvent. GlobalVolume is only kept. WPF does not run outside Windows.
// MEF finds this module through ModernControllerExport, not through this class: under Mono, which
// has no PresentationFramework, reflecting on a class that implements IClientControllerModule
// (MainWindow is a Window) fails, and MEF's failure would drop every module of the assembly. The
// window is kept in an object field: Mono lays out a class's fields when the class is first named
// (the program's typeof(ModernController)), and a field of a WPF type would fail the class and with
// it every later reading of the assembly's types.
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.Windows;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;
using Kiwi.Client.Modules.Interfaces.Controller.Interfaces;
using Kiwi.Client.Modules.Interfaces.Controller.Settings;
using Kiwi.Client.StandIns;

namespace Kiwi.Client.Modules.Controllers.Modern
{
    [PartNotDiscoverable]
    public class ModernController : StandInModule<ControllerModuleSettings>, IClientControllerModule
    {
        internal const string TYPE = "ModernController";
        internal const string VERSION = "1.0.0";

        private object _mainWindow;

        public ModernController()
            : base(TYPE, VERSION)
        {
        }

        public double GlobalVolume { get; set; } = 1.0;

        public Window MainWindow => (Window)_mainWindow;

        public Task StartAsync()
        {
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null)
                    dispatcher.Invoke(ShowMainWindow);
                else
                    ShowMainWindow();

                EventBus.Instance.SendEvent("ModernController", "ModernController", "1.0.0", new PlayerWindowReadyEvent());
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                Log(LogCriteria.Type.Error, e, "ModernController: okno se nepodarilo zobrazit.");
                var failed = new TaskCompletionSource<bool>();
                failed.SetException(e);
                return failed.Task;
            }
        }

        protected override void OnUnload()
        {
            var window = (Window)_mainWindow;
            _mainWindow = null;
            window?.Dispatcher.Invoke(window.Close);
        }

        private void ShowMainWindow()
        {
            if (_mainWindow == null)
                _mainWindow = new Window { Title = ModuleId ?? ModuleType };
            ((Window)_mainWindow).Show();
        }
    }
}

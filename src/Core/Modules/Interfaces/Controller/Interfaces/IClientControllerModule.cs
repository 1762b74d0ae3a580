using System.Threading.Tasks;
using System.Windows;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Controller.Settings;

namespace Kiwi.Client.Modules.Interfaces.Controller.Interfaces
{
    /// <summary>
    /// The visual controller: the module that owns the client's windows.
    /// </summary>
    public interface IClientControllerModule : IClientModuleBase<ControllerModuleSettings>
    {
        double GlobalVolume { get; set; }
        Window MainWindow { get; }
        Task StartAsync();
    }
}

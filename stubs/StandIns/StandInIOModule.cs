// Stand-in for what the built-in IO modules (KeyboardClientModule, AdministrativeTools), which are
// not part of this repository, share: they log Init and ApplyNewSettings with the settings they
// got (none, a settings node, named parameters or any other object), and Unload.
using System.Linq;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Kiwi.Client.Modules.Interfaces.IO.Interfaces;
using Kiwi.Client.Modules.Interfaces.IO.Settings;

namespace Kiwi.Client.StandIns
{
    public abstract class StandInIOModule : StandInModule<IOModuleSettings>, IClientIOModule
    {
        protected StandInIOModule(string moduleType, string moduleVersion)
            : base(moduleType, moduleVersion)
        {
        }

        protected override InitResult OnInit(IOModuleSettings settings)
        {
            Log(LogCriteria.Type.Info, ModuleType + ": Init (id=" + settings.Id + ", nastaveni: " + Describe(settings.Settings?.Settings) + ")");
            return InitResult.OK;
        }

        protected override InitResult OnApplyNewSettings(IOModuleSettings settings)
        {
            Log(LogCriteria.Type.Info, ModuleType + ": nove nastaveni (id=" + settings.Id + ", nastaveni: " + Describe(settings.Settings?.Settings) + ")");
            return InitResult.OK;
        }

        protected override void OnUnload()
        {
            Log(LogCriteria.Type.Info, ModuleType + ": Unload (id=" + ModuleId + ")");
        }

        /// <summary>
        /// A settings node as name=value or name{child; child}, parameters as {key=value, ...}.
        /// </summary>
        protected static string Describe(object settings)
        {
            switch (settings)
            {
                case null:
                    return "zadne";
                case SettingsNode node:
                    return Describe(node);
                case SettingsParameters parameters:
                    return "{" + string.Join(", ", parameters.AsDictionary().Select(p => p.Key + "=" + p.Value)) + "}";
                default:
                    return settings.ToString();
            }
        }

        private static string Describe(SettingsNode node)
        {
            if (node.Children == null)
                return node.Name + "=" + node.Value;
            return node.Name + "{" + string.Join("; ", node.Children.Where(c => c != null).Select(Describe)) + "}";
        }
    }
}

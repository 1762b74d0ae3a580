using Kiwi.Client.Modules.Interfaces.Base.Interfaces;

namespace Kiwi.Client.Modules.Interfaces.Base.Settings
{
    /// <summary>
    /// What every module gets at Init: its type, its id and the logger to write through.
    /// </summary>
    public abstract class ModuleSettingsBase
    {
        public string Type { get; }
        public string Id { get; }
        public ILogger Logger { get; }

        protected ModuleSettingsBase(string type, string id, ILogger logger)
        {
            Type = type;
            Id = id;
            Logger = logger;
        }
    }
}

namespace Kiwi.Client.Modules.Interfaces.Base.Types
{
    public enum ModuleState
    {
        Created,
        Initialized,
        Unloaded,

        UNLOADED = Unloaded
    }
}

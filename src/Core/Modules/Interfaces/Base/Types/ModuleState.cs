namespace Kiwi.Client.Modules.Interfaces.Base.Types
{
    /// <summary>
    /// A module is Unloaded until its Init succeeds, and again after Unload.
    /// </summary>
    public enum ModuleState
    {
        Unloaded,
        Initialized,

        UNLOADED = Unloaded
    }
}

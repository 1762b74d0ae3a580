namespace Kiwi.Client.Modules.Events
{
    /// <summary>
    /// Which modules a subscription listens to.
    /// </summary>
    public enum SubscribingModules
    {
        All
    }
}

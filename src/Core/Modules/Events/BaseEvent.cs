namespace Kiwi.Client.Modules.Events
{
    /// <summary>
    /// An event of the EventBus, with who sent it.
    /// </summary>
    public abstract class BaseEvent
    {
        public string Sender { get; internal set; }
        public string Module { get; internal set; }
        public string Version { get; internal set; }
    }
}

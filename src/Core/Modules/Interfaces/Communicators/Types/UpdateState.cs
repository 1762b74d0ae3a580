namespace Kiwi.Client.Modules.Interfaces.Communicators.Types
{
    /// <summary>
    /// Whether an offered module is new to this client or a newer version of one it has.
    /// </summary>
    public enum UpdateState
    {
        NewModule,
        NewVersion
    }
}

namespace Kiwi.Client.Modern.Model.Interfaces
{
    /// <summary>
    /// A step of the client's start; its Shutdown runs in reverse order at exit.
    /// </summary>
    public interface IStartupJob
    {
        bool Startup();
        void Shutdown();
    }
}

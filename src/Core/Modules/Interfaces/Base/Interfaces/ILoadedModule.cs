namespace Kiwi.Client.Modules.Interfaces.Base.Interfaces
{
    public interface ILoadedModule
    {
        string Type { get; }
        string Version { get; }
        System.Type RuntimeType { get; }
        IClientModuleBase CreateInstance();
    }
}

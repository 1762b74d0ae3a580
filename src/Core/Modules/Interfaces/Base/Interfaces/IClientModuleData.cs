namespace Kiwi.Client.Modules.Interfaces.Base.Interfaces
{
    /// <summary>
    /// MEF metadata of an exported module (ClientModuleExportAttribute).
    /// </summary>
    public interface IClientModuleData
    {
        string Type { get; }
        string Version { get; }
        System.Type RuntimeType { get; }
    }
}

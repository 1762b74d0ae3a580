using System;
using System.ComponentModel.Composition;

namespace Kiwi.Client.Modules.Interfaces.Base.Interfaces
{
    /// <summary>
    /// Exports a module class under its module interface, with the metadata that
    /// IClientModuleData views.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ClientModuleExportAttribute : ExportAttribute, IClientModuleData
    {
        public string Type { get; }
        public string Version { get; }
        public System.Type RuntimeType { get; }

        public ClientModuleExportAttribute(System.Type contractType, string type, string version, System.Type runtimeType)
            : base(contractType)
        {
            Type = type;
            Version = version;
            RuntimeType = runtimeType;
        }
    }
}

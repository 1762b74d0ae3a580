/*
 * Wraps a lazily loaded module entry and exposes its metadata (type, version, runtime type)
 * without ever reading the lazy value, while CreateInstance builds new module objects straight
 * from the metadata's runtime type.
 */
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using System;

namespace Kiwi.Client.Client.Modules
{
    class LoadedModule<T> : ILoadedModule
        where T: IClientModuleBase
    {
        private readonly Lazy<T, IClientModuleData> _module;

        public LoadedModule(Lazy<T, IClientModuleData> module)
        {
            this._module = module;
        }

        public string Type
        {
            get { return Metadata.Type; }
        }

        public string Version
        {
            get { return Metadata.Version; }
        }

        private IClientModuleData Metadata
        {
            get { return this._module.Metadata; }
        }

        public System.Type RuntimeType
        {
            get { return Metadata.RuntimeType; }
        }

        private IClientModuleBase _instance;
        public IClientModuleBase CreateInstance()
        {
            // Each call returns a new object through RuntimeType's public parameterless
            // constructor; a type without one, or one not implementing IClientModuleBase, fails
            // here at runtime.
            return (IClientModuleBase)Activator.CreateInstance(RuntimeType);
        }
    }
}

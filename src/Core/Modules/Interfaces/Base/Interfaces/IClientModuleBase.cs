using System;
using Kiwi.Client.Modules.Interfaces.Base.Types;

namespace Kiwi.Client.Modules.Interfaces.Base.Interfaces
{
    public interface IClientModuleBase
    {
        string ModuleType { get; }
        string ModuleVersion { get; }
        string ModuleId { get; }
        ModuleState State { get; }
        IObservable<StateChange> StateChangedObs { get; }

        void Unload();
    }

    public interface IClientModuleBase<TSettings> : IClientModuleBase
    {
        InitResult Init(TSettings settings);
        InitResult ApplyNewSettings(TSettings settings);
    }
}

// Stand-in for what the built-in modules, which are not part of this repository, share: the
// module's identity and state. Each module passes the type string and version it is exported
// under. Init keeps the settings' id and logger and moves the state to Initialized, Unload back to
// Unloaded; every change of the state is published on StateChangedObs.
using System;
using System.Reactive.Subjects;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Types;

namespace Kiwi.Client.StandIns
{
    public abstract class StandInModule<TSettings> : IClientModuleBase<TSettings>
        where TSettings : ModuleSettingsBase
    {
        private readonly object _stateLock = new object();
        private readonly Subject<StateChange> _stateChangedSubj = new Subject<StateChange>();
        private ModuleState _state = ModuleState.Unloaded;

        protected StandInModule(string moduleType, string moduleVersion)
        {
            ModuleType = moduleType;
            ModuleVersion = moduleVersion;
        }

        public string ModuleType { get; }
        public string ModuleVersion { get; }
        public string ModuleId { get; private set; }

        public ModuleState State
        {
            get { lock (_stateLock) return _state; }
        }

        public IObservable<StateChange> StateChangedObs => _stateChangedSubj;

        protected TSettings Settings { get; private set; }
        protected ILogger Logger => Settings?.Logger;

        public InitResult Init(TSettings settings)
        {
            if (settings == null)
                return InitResult.FAIL;

            Settings = settings;
            ModuleId = settings.Id;

            var result = OnInit(settings);
            if (result == InitResult.OK)
                SetState(ModuleState.Initialized);
            return result;
        }

        public InitResult ApplyNewSettings(TSettings settings)
        {
            if (settings == null)
                return InitResult.FAIL;

            Settings = settings;
            ModuleId = settings.Id;
            return OnApplyNewSettings(settings);
        }

        public void Unload()
        {
            OnUnload();
            SetState(ModuleState.Unloaded);
        }

        protected virtual InitResult OnInit(TSettings settings)
        {
            return InitResult.OK;
        }

        protected virtual InitResult OnApplyNewSettings(TSettings settings)
        {
            return InitResult.OK;
        }

        protected virtual void OnUnload()
        {
        }

        protected void Log(LogCriteria.Type type, string msg)
        {
            Logger?.LogModuleMsg(this, type, msg);
        }

        protected void Log(LogCriteria.Type type, Exception ex, string msg)
        {
            Logger?.LogModuleMsg(this, type, ex, msg);
        }

        private void SetState(ModuleState newState)
        {
            ModuleState oldState;
            lock (_stateLock)
            {
                oldState = _state;
                if (oldState == newState)
                    return;
                _state = newState;
            }
            _stateChangedSubj.OnNext(new StateChange(oldState, newState));
        }
    }
}

namespace Kiwi.Client.Modules.Interfaces.Base.Types
{
    /// <summary>
    /// A change of a module's state, as its StateChangedObs publishes it.
    /// </summary>
    public class StateChange
    {
        public ModuleState OldState { get; }
        public ModuleState NewState { get; }

        public StateChange(ModuleState oldState, ModuleState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }
}

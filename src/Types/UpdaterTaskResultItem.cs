using Kiwi.Client.Modules.Interfaces.Communicators.Types;

namespace Kiwi.Client.Types
{
    /// <summary>
    /// The outcome of one module's update.
    /// </summary>
    public class UpdaterTaskResultItem
    {
        public string ModuleType { get; }
        public UpdateState UpdateState { get; }
        public bool Success { get; }

        public UpdaterTaskResultItem(string moduleType, UpdateState updateState, bool success)
        {
            ModuleType = moduleType;
            UpdateState = updateState;
            Success = success;
        }

        public override string ToString()
        {
            return $"{ModuleType} ({UpdateState}): {(Success ? "OK" : "FAIL")}";
        }
    }
}

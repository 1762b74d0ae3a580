using Kiwi.Client.Common.Interfaces;

namespace Kiwi.Client.Common.Shared.Subprocesses
{
    /// <summary>
    /// A helper program of the client: its name, its arguments and its logger.
    /// </summary>
    public abstract class SubprocessApplicationCommonBase
    {
        protected abstract string ApplicationName { get; }

        public string[] Arguments { get; set; }

        public INiceLogger Logger { get; set; }
    }
}

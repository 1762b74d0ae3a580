using System;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Kiwi.Client.Common.Shared.Networking;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Types;

namespace Kiwi.Client.Modules.Interfaces.Base
{
    /// <summary>
    /// Hands each medium request to the handler that the client sets (ModuleProviderJob).
    /// </summary>
    public class DataSupplier
    {
        private static readonly object INSTANCE_LOCK = new object();
        private static DataSupplier _instance;

        public static DataSupplier Instance
        {
            get { lock (INSTANCE_LOCK) { return _instance ?? (_instance = new DataSupplier()); } }
        }

        public Func<MediumSettings, Subject<DownloadState>, Medium> ClientDataRequestHandler { get; set; }

        private DataSupplier()
        {
        }

        /// <summary>
        /// Starts the request in the background; the handler publishes its progress.
        /// </summary>
        public RequestDataResult RequestData(MediumSettings medium)
        {
            var handler = ClientDataRequestHandler;
            var state = new Subject<DownloadState>();
            var task = Task.Run(() =>
            {
                try
                {
                    return handler?.Invoke(medium, state);
                }
                finally
                {
                    state.OnCompleted();
                }
            });
            return new RequestDataResult(task);
        }
    }
}

using System.Threading.Tasks;
using Kiwi.Client.Modules.Interfaces.Base.Types;

namespace Kiwi.Client.Modules.Interfaces.Base
{
    public class RequestDataResult
    {
        public Task<Medium> MediumProcessing { get; }

        public RequestDataResult(Task<Medium> mediumProcessing)
        {
            MediumProcessing = mediumProcessing;
        }
    }
}

using System.Collections.Generic;

namespace Kiwi.Client.Configuration.Interfaces
{
    public interface IContentStructureSettings<T>
    {
        IEnumerable<T> UsedContent { get; }
    }
}

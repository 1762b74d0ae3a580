using System.Collections.Generic;
using Kiwi.Client.Configuration.Interfaces;

namespace Kiwi.Client.Configuration.Types.Settings
{
    public class ContentStructureSettings<T> : IContentStructureSettings<T>
    {
        public IEnumerable<T> UsedContent { get; }

        public ContentStructureSettings(List<T> usedContent)
        {
            UsedContent = usedContent;
        }
    }
}

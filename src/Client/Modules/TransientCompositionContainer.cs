using System.ComponentModel.Composition.Primitives;
using System.ComponentModel.Composition.Hosting;

namespace Kiwi.Client.Client.Modules
{
    /// <summary>
    /// A composition container used once, to fill the imports of the module lists.
    /// </summary>
    internal class TransientCompositionContainer : CompositionContainer
    {
        public TransientCompositionContainer(ComposablePartCatalog catalog)
            : base(catalog)
        {
        }
    }
}

using System;
using System.Windows;

namespace Kiwi.Client.Modules.ClientInterface
{
    /// <summary>
    /// Gives the visual controller the display of a named media module, through the handler that
    /// the client sets. The display is a UIElement, typed object so that the code setting the
    /// handler also runs where WPF is missing (Mono).
    /// </summary>
    public class BrushCreator
    {
        private static readonly object INSTANCE_LOCK = new object();
        private static BrushCreator _instance;

        public static BrushCreator Instance
        {
            get { lock (INSTANCE_LOCK) { return _instance ?? (_instance = new BrushCreator()); } }
        }

        public Func<string, Size, object> NamedMediaModuleDisplayRequestHandler { get; set; }

        private BrushCreator()
        {
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Kiwi.Client.Common.Shared.SystemInfo
{
    /// <summary>
    /// What the operating system reports of this machine.
    /// </summary>
    public class General
    {
        private static readonly object INSTANCE_LOCK = new object();
        private static General _instance;

        public static General Instance
        {
            get { lock (INSTANCE_LOCK) { return _instance ?? (_instance = new General()); } }
        }

        private General()
        {
        }

        /// <summary>
        /// The screens the OS reports now, the primary one marked.
        /// </summary>
        public IEnumerable<ScreenInfo> Screens => Screen.AllScreens
            .Select(s => new ScreenInfo(s.DeviceName, s.Primary, s.Bounds.Left, s.Bounds.Top, s.Bounds.Width, s.Bounds.Height))
            .ToList();
    }
}

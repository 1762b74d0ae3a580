using System;
using System.Linq;
using Kiwi.Client.Modern.Model.Applications;

namespace Kiwi.Client.Modern
{
    public static class Program
    {
        /// <summary>
        /// --app=GlobalHooksApplication and --app=XiliumDedicatedApplication start the helper
        /// programs; anything else starts the client itself.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var app = args.Where(a => a.StartsWith("--app=")).Select(a => a.Substring("--app=".Length)).FirstOrDefault();
            switch (app)
            {
                case "GlobalHooksApplication":
                    return new GlobalHooksApplication().Run(args);
                case "XiliumDedicatedApplication":
                    return new XiliumDedicatedApplication().Run(args);
                default:
                    return RunClient();
            }
        }

        private static int RunClient()
        {
            return new KiwiClientApplication().Run();
        }
    }
}

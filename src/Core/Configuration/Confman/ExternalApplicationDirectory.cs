using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Kiwi.Client.Configuration.Confman
{
    /// <summary>
    /// The external applications that the client relies on.
    /// </summary>
    public static class ExternalApplicationDirectory
    {
        /// <summary>
        /// Each external file that the program's own code loads, with what it is for: the native library of the
        /// system hooks (CbtProvider), beside the program.
        /// </summary>
        private static readonly Dictionary<string, string> APPLICATIONS = new Dictionary<string, string>
        {
            ["Systemove hooky"] = "SystemHookCore.dll"
        };

        /// <summary>
        /// A message for each external application whose file is missing.
        /// </summary>
        public static IEnumerable<string> GetInitializationMessagesFailed()
        {
            return APPLICATIONS
                .Select(app => new { app.Key, Path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, app.Value) })
                .Where(app => !File.Exists(app.Path))
                .Select(app => $"{app.Key}: soubor '{app.Path}' nebyl nalezen.")
                .ToList();
        }
    }
}

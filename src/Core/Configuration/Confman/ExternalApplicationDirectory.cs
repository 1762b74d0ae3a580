using System;
using System.Collections.Generic;

namespace Kiwi.Client.Configuration.Confman
{
    /// <summary>
    /// The external applications that the client relies on.
    /// </summary>
    public static class ExternalApplicationDirectory
    {
        /// <summary>
        /// A message for each external application whose file is missing.
        /// </summary>
        public static IEnumerable<string> GetInitializationMessagesFailed()
        {
            throw new NotImplementedException("Issue 11: start-up upkeep");
        }
    }
}

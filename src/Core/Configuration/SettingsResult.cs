using System;
using System.Collections.Generic;

namespace Kiwi.Client.Configuration
{
    /// <summary>
    /// Whether settings were loaded or written, and the problems met.
    /// </summary>
    public class SettingsResult
    {
        public bool OK { get; }
        public List<Exception> Errors { get; }

        public SettingsResult(bool ok, List<Exception> errors)
        {
            OK = ok;
            Errors = errors;
        }
    }
}

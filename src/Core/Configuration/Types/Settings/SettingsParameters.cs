using System;
using System.Collections.Generic;

namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// Named string parameters of a settings entry.
    /// </summary>
    public class SettingsParameters
    {
        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();

        public void Add(string key, string value)
        {
            _parameters[key] = value;
        }

        public bool ContainsKey(string key)
        {
            return _parameters.ContainsKey(key);
        }

        /// <summary>
        /// True for "true" or "1", in any case; false for anything else or a missing key.
        /// </summary>
        public bool GetAsBoolean(string key)
        {
            return _parameters.TryGetValue(key, out var value)
                && (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1");
        }

        public IDictionary<string, string> AsDictionary()
        {
            return new Dictionary<string, string>(_parameters);
        }
    }
}

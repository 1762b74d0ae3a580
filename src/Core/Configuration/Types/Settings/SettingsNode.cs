using System.Collections.Generic;

namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// A named value, or a named list of nodes.
    /// </summary>
    public class SettingsNode
    {
        public string Name { get; }
        public string Value { get; }
        public List<SettingsNode> Children { get; }

        public SettingsNode(string name, List<SettingsNode> children)
        {
            Name = name;
            Children = children;
        }

        public SettingsNode(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}

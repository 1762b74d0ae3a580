using System.Collections.Generic;

namespace Kiwi.Client.Modules.Interfaces.Communicators.Types
{
    /// <summary>
    /// A command that the server sends to this client.
    /// </summary>
    public class ClientCommand
    {
        public string Name { get; }
        public Dictionary<string, string> Params { get; }

        public ClientCommand(string name, Dictionary<string, string> parameters)
        {
            Name = name;
            Params = parameters ?? new Dictionary<string, string>();
        }
    }
}

namespace Kiwi.Client.Modules.Interfaces.Communicators.Types
{
    /// <summary>
    /// This client's answer to a command.
    /// </summary>
    public class ClientCommandResp
    {
        public string CommandName { get; }
        public bool Success { get; }
        public string Message { get; }

        public ClientCommandResp(string commandName, bool success, string message)
        {
            CommandName = commandName;
            Success = success;
            Message = message;
        }
    }
}

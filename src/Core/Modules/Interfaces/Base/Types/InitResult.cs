namespace Kiwi.Client.Modules.Interfaces.Base.Types
{
    /// <summary>
    /// Result of a module's Init or ApplyNewSettings; the spellings name the same two values.
    /// </summary>
    public enum InitResult
    {
        OK,
        FAIL,

        Success = OK,
        SUCCESS = OK
    }
}

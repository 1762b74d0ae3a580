namespace Kiwi.Client.Configuration
{
    /// <summary>
    /// The result of loading settings, with the text that was loaded.
    /// </summary>
    public class SettingsLoadResult
    {
        public SettingsResult Result { get; }
        public string Source { get; }

        public SettingsLoadResult(SettingsResult result, string source)
        {
            Result = result;
            Source = source;
        }
    }
}

namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// Play analytics: off, local or server; how often (seconds) and with which key they are sent.
    /// </summary>
    public class LogParamsSettings
    {
        public string Type { get; set; }
        public int Frequency { get; set; }
        public string ApiKey { get; set; }
    }
}

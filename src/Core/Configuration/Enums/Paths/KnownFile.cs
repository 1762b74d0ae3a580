namespace Kiwi.Client.Configuration.Enums.Paths
{
    public enum KnownFile
    {
        UserScriptAnalyticsModern
    }
}

namespace Kiwi.Client.Configuration.Enums.Paths
{
    /// <summary>
    /// The client's folders, all under the data root (PathDirectory.DataRoot).
    /// </summary>
    public enum KnownFolder
    {
        DataDirectory,
        ApplicationLocal,
        ClientData,
        ClientDataErrorPages,
        ClientLogDirectory,
        ClientTemp,
        Content,
        ContentDirectory = Content,
        CrashAnalytics,
        CrashDumpDirectory,
        MediaCache,
        Profiles,
        UserMedia,
        UserScripts
    }
}

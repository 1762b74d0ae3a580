using System;

namespace Kiwi.Client.Modules.Interfaces.Communicators.Types
{
    /// <summary>
    /// A module version that the server offers, and where to download it.
    /// </summary>
    public class ModuleUpdateDefinition
    {
        public string ModuleType { get; }
        public string ModuleVersion { get; }
        public string Hash { get; }
        public Uri DownloadLocation { get; }
        public UpdateState UpdateState { get; }

        public ModuleUpdateDefinition(string moduleType, string moduleVersion, string hash, Uri downloadLocation, UpdateState updateState)
        {
            ModuleType = moduleType;
            ModuleVersion = moduleVersion;
            Hash = hash;
            DownloadLocation = downloadLocation;
            UpdateState = updateState;
        }
    }
}

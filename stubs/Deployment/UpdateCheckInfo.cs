// Stand-in for ClickOnce's System.Deployment.Application.UpdateCheckInfo (.NET Framework's
// System.Deployment), whose Mono counterpart is empty; compiled only where the OS is not Windows.
// The result of ApplicationDeployment.CheckForDetailedUpdate, which never runs outside Windows.
namespace System.Deployment.Application
{
    public class UpdateCheckInfo
    {
        public bool UpdateAvailable { get; }

        public Version AvailableVersion { get; }
    }
}

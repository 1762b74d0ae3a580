// Stand-in for ClickOnce's System.Deployment.Application.DeploymentDownloadException (.NET
// Framework's System.Deployment), whose Mono counterpart is empty; compiled only where the OS is
// not Windows. The failure to reach the update server while checking for an update.
namespace System.Deployment.Application
{
    [Serializable]
    public class DeploymentDownloadException : SystemException
    {
    }
}

// Stand-in for ClickOnce's System.Deployment.Application.InvalidDeploymentException (.NET
// Framework's System.Deployment), whose Mono counterpart is empty; compiled only where the OS is
// not Windows. Thrown by ApplicationDeployment.CurrentDeployment when the application was not
// deployed through ClickOnce.
namespace System.Deployment.Application
{
    [Serializable]
    public class InvalidDeploymentException : SystemException
    {
        public InvalidDeploymentException(string message)
            : base(message)
        {
        }
    }
}

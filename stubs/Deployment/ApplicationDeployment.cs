// Stand-in for ClickOnce's System.Deployment.Application.ApplicationDeployment (.NET Framework's
// System.Deployment), whose Mono counterpart is empty; compiled only where the OS is not Windows.
// Outside Windows the client is never installed through ClickOnce: IsNetworkDeployed is false, and
// CurrentDeployment throws InvalidDeploymentException, as the framework's does when the application
// was not deployed. No instance is ever created; its members exist for the calls in the program.
namespace System.Deployment.Application
{
    public sealed class ApplicationDeployment
    {
        private ApplicationDeployment()
        {
        }

        public static bool IsNetworkDeployed => false;

        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidDeploymentException("Application identity is not set."); }
        }

        public Version CurrentVersion => throw NotDeployed();

        public Uri ActivationUri => throw NotDeployed();

        public Uri UpdateLocation => throw NotDeployed();

        public bool IsFirstRun => throw NotDeployed();

        public UpdateCheckInfo CheckForDetailedUpdate(bool persistUpdateCheckResult)
        {
            throw NotDeployed();
        }

        public bool Update()
        {
            throw NotDeployed();
        }

        private static InvalidOperationException NotDeployed()
        {
            return new InvalidOperationException("The application was not deployed through ClickOnce.");
        }
    }
}

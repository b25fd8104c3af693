// Stand-in for the framework's System.Deployment assembly: Mono's System.Deployment.dll has no
// ApplicationDeployment type. It holds only the member the library calls. This library is never
// a network (ClickOnce) deployment here, so IsNetworkDeployed is false.
namespace System.Deployment.Application
{
    public class ApplicationDeployment
    {
        public static bool IsNetworkDeployed { get { return false; } }
    }
}

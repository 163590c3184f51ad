// Stand-in for the host platform's service locator (DotNetNuke): one instance of each controller.
namespace DotNetNuke.Framework
{
    public abstract class ServiceLocator<TContract, TSelf>
        where TSelf : TContract, new()
    {
        public static TContract Instance { get; } = new TSelf();
    }
}

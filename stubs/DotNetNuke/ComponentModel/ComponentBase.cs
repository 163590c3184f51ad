// Stand-in for the host platform's component registry (DotNetNuke): one instance of each component.
namespace DotNetNuke.ComponentModel
{
    public abstract class ComponentBase<TContract, TType>
        where TType : class, TContract, new()
    {
        public static TContract Instance { get; } = new TType();
    }
}

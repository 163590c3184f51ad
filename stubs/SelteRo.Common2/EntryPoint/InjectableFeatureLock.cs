// Stand-in for the shared services library's licensed action base (SelteRo.Common2): a
// FeatureLock whose [IoCService] members are filled on creation.
using PlantAnApp.Licensing;
using SelteRo.Common2.IoC;

namespace SelteRo.Common2.EntryPoint
{
    public abstract class InjectableFeatureLock : FeatureLock
    {
        protected InjectableFeatureLock()
        {
            IoCInjectable.Inject(this);
        }
    }
}

// Stand-in for the host platform's module store (DotNetNuke): modules kept in memory, each on one
// page.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using DotNetNuke.Framework;

namespace DotNetNuke.Entities.Modules
{
    public interface IModuleController
    {
        int AddModule(ModuleInfo module);

        ModuleInfo GetModule(int moduleId, int tabId, bool ignoreCache);

        ModuleInfo GetModuleByUniqueID(Guid uniqueId);
    }

    public class ModuleController : ServiceLocator<IModuleController, ModuleController>, IModuleController
    {
        private static readonly ConcurrentDictionary<int, ModuleInfo> Modules = new ConcurrentDictionary<int, ModuleInfo>();
        private static int lastId;

        /// <summary>
        /// A module without a UniqueId gets a new one.
        /// </summary>
        public int AddModule(ModuleInfo module)
        {
            module.ModuleID = Interlocked.Increment(ref lastId);
            if (module.UniqueId == Guid.Empty)
            {
                module.UniqueId = Guid.NewGuid();
            }

            Modules[module.ModuleID] = module;
            return module.ModuleID;
        }

        /// <summary>
        /// The module, wherever it is placed: its TabID tells whether it is on the given page.
        /// </summary>
        public ModuleInfo GetModule(int moduleId, int tabId, bool ignoreCache)
        {
            return Modules.TryGetValue(moduleId, out var module) ? module : null;
        }

        public ModuleInfo GetModuleByUniqueID(Guid uniqueId)
        {
            return Modules.Values.FirstOrDefault(m => m.UniqueId == uniqueId);
        }
    }
}

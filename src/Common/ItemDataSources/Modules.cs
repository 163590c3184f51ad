using System;
using DotNetNuke.Entities.Modules;

namespace SelteRo.Common.ItemDataSources
{
    public static class Modules
    {
        /// <summary>
        /// Accepts a module id or the unique id (Guid) of a module of the site.
        /// </summary>
        public static bool TryConvertParameterValueToModuleId(string value, out int moduleId)
        {
            if (int.TryParse(value, out moduleId))
            {
                return true;
            }

            var module = Guid.TryParse(value, out var uniqueId) ? ModuleController.Instance.GetModuleByUniqueID(uniqueId) : null;
            moduleId = module?.ModuleID ?? -1;
            return module != null;
        }
    }
}

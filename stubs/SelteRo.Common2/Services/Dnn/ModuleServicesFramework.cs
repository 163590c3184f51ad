// Stand-in for the shared services library's Web API locations (SelteRo.Common2): a module's
// services are under /DesktopModules/<module folder>/API/ of the site, as the host routes them.
using System;
using System.Web;

namespace SelteRo.Common2.Services.Dnn
{
    public interface IModuleServicesFrameworkFactory
    {
        IModuleServicesFramework Create(string moduleFolderName);
    }

    public interface IModuleServicesFramework
    {
        /// <summary>
        /// The root-relative URL the module's routes start with.
        /// </summary>
        string GetServiceRoot();

        /// <summary>
        /// The same on the host of the current request.
        /// </summary>
        string GetAbsoluteServiceRoot();
    }

    public class ModuleServicesFrameworkFactory : IModuleServicesFrameworkFactory
    {
        public IModuleServicesFramework Create(string moduleFolderName)
        {
            return new ModuleServicesFramework(moduleFolderName);
        }
    }

    public class ModuleServicesFramework : IModuleServicesFramework
    {
        private readonly string moduleFolderName;

        public ModuleServicesFramework(string moduleFolderName)
        {
            this.moduleFolderName = moduleFolderName;
        }

        public string GetServiceRoot()
        {
            return "/DesktopModules/" + moduleFolderName + "/API/";
        }

        public string GetAbsoluteServiceRoot()
        {
            return HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + GetServiceRoot();
        }
    }
}

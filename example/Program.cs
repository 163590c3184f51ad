using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Membership;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Security.Roles;
using DotNetNuke.Services.FileSystem;
using Newtonsoft.Json;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Example
{
    /// <summary>
    /// Runs one workflow file: builds the context from its site and tokens, runs its actions as
    /// the engine does, and prints the result, the tokens and the entity lists.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var workflow = (SettingsDictionary)ValueConverter.FromJson(File.ReadAllText(args.Length > 0 ? args[0] : "workflow.json"));
            // The site runs at the root of its host.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            var context = new ActionContext { AppInfo = new AppInfo { Code = workflow.GetValue<string>("AppCode") } };
            var site = workflow.GetValue<SettingsDictionary>("Site");
            if (site != null)
            {
                CreateSite(site, context);
            }

            foreach (var token in workflow.GetValue("Tokens", new SettingsDictionary()))
            {
                context[token.Key] = token.Value;
            }

            var query = workflow.GetValue<string>("QueryString");
            if (query != null)
            {
                HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", query), new HttpResponse(new StringWriter()));
            }

            try
            {
                var result = workflow.GetValue<ActionEvent>("Actions").Execute(context);
                Console.WriteLine("Result: " + (result == null ? "none" : result.GetType().Name + " " + JsonConvert.SerializeObject(result)));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
            finally
            {
                Print(context, site);
            }

            return 0;
        }

        /// <summary>
        /// Creates the site through the host stand-in's own calls: a portal with its role groups,
        /// roles, users, pages with their modules, folders with their permissions, files and cache
        /// entries; the current user and the context users are named by username, the current page
        /// by name (its first module is the current module).
        /// </summary>
        private static void CreateSite(SettingsDictionary site, ActionContext context)
        {
            var portalId = PortalController.Instance.AddPortal(new PortalInfo { PortalName = site.GetValue("PortalName", "Main"), DefaultPortalAlias = site.GetValue<string>("Alias") });
            foreach (var group in site.GetValue("RoleGroups", new List<object>()))
            {
                RoleController.AddRoleGroup(new RoleGroupInfo { PortalID = portalId, RoleGroupName = (string)group });
            }

            foreach (SettingsDictionary role in site.GetValue("Roles", new List<object>()))
            {
                var group = RoleController.GetRoleGroups(portalId).FirstOrDefault(g => g.RoleGroupName == role.GetValue("RoleGroup", ""));
                RoleController.AddRole(new RoleInfo { PortalID = portalId, RoleName = role.GetValue<string>("RoleName"), RoleGroupID = group?.RoleGroupID ?? -1, Status = RoleStatus.Approved }, false);
            }

            foreach (SettingsDictionary entry in site.GetValue("Users", new List<object>()))
            {
                var user = new UserInfo { PortalID = portalId, Username = entry.GetValue<string>("Username"), DisplayName = entry.GetValue<string>("DisplayName"), Email = entry.GetValue<string>("Email") };
                user.Membership.Password = entry.GetValue<string>("Password");
                user.Membership.Approved = true;
                var status = UserController.CreateUser(ref user);
                if (status != UserCreateStatus.Success)
                {
                    throw new InvalidOperationException("User " + user.Username + " was not created: " + status);
                }

                foreach (var roleName in entry.GetValue("Roles", new List<object>()))
                {
                    var role = RoleController.GetRoles(portalId).First(r => r.RoleName == (string)roleName);
                    RoleController.AddUserRole(portalId, user.UserID, role.RoleID, RoleStatus.Approved, false, Null.NullDate, Null.NullDate);
                }
            }

            var tabs = new List<TabInfo>();
            var modules = new List<ModuleInfo>();
            foreach (SettingsDictionary page in site.GetValue("Pages", new List<object>()))
            {
                var tab = new TabInfo { PortalID = portalId, TabName = page.GetValue<string>("TabName"), CultureCode = page.GetValue<string>("CultureCode") };
                tab.DefaultLanguageTab = tabs.FirstOrDefault(t => t.TabName == page.GetValue<string>("DefaultLanguageTab"));
                TabController.Instance.AddTab(tab);
                tabs.Add(tab);
                foreach (SettingsDictionary module in page.GetValue("Modules", new List<object>()))
                {
                    var added = new ModuleInfo { PortalID = portalId, TabID = tab.TabID, UniqueId = module.GetValue("UniqueId", Guid.Empty) };
                    ModuleController.Instance.AddModule(added);
                    modules.Add(added);
                }
            }

            foreach (SettingsDictionary entry in site.GetValue("Folders", new List<object>()))
            {
                var folder = FolderManager.Instance.AddFolder(portalId, entry.GetValue<string>("Path"));
                foreach (SettingsDictionary permission in entry.GetValue("Permissions", new List<object>()))
                {
                    folder.FolderPermissions.Add(new FolderPermissionInfo { PermissionKey = permission.GetValue<string>("PermissionKey"), RoleName = permission.GetValue<string>("RoleName"), AllowAccess = permission.GetValue("AllowAccess", true) });
                }
            }

            foreach (SettingsDictionary entry in site.GetValue("Files", new List<object>()))
            {
                var path = entry.GetValue<string>("Path");
                var folder = FolderManager.Instance.AddFolder(portalId, Path.GetDirectoryName(path));
                FileManager.Instance.AddFile(folder, Path.GetFileName(path), new MemoryStream(Encoding.UTF8.GetBytes(entry.GetValue("Text", ""))));
            }

            foreach (var entry in site.GetValue("Cache", new SettingsDictionary()))
            {
                DataCache.SetCache(entry.Key, entry.Value);
            }

            context.Portal = new PortalSettings(portalId) { CultureCode = site.GetValue<string>("Culture") };
            context.Culture = new CultureInfo(site.GetValue("Culture", context.Culture.Name));
            context.Page = tabs.FirstOrDefault(t => t.TabName == site.GetValue<string>("CurrentPage"));
            context.Module = modules.FirstOrDefault(m => m.TabID == context.Page?.TabID);
            context.User = UserController.GetUserByName(portalId, site.GetValue("CurrentUser", ""));
            foreach (var username in site.GetValue("ContextUsers", new List<object>()))
            {
                context.Users.Add(UserController.GetUserByName(portalId, (string)username).UserID);
            }
        }

        private static void Print(ActionContext context, SettingsDictionary site)
        {
            Console.WriteLine("Tokens:");
            foreach (var token in context.DataStore.OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase))
            {
                Console.WriteLine("  [" + token.Key + "] = " + token.Value);
            }

            Console.WriteLine("Entity lists:");
            foreach (var list in context.Entities)
            {
                var rows = list.Value.Select(entity => entity.Fields.ToDictionary(f => f.Key, f => f.Value?.ValueObj));
                Console.WriteLine("  " + list.Key + " = " + JsonConvert.SerializeObject(rows));
            }

            if (context.Portal != null)
            {
                Console.WriteLine("Roles:");
                var users = UserController.GetUsers(context.Portal.PortalId).Cast<UserInfo>().ToList();
                foreach (var role in RoleController.GetRoles(context.Portal.PortalId))
                {
                    var members = users.Where(u => u.IsInRole(role.RoleName)).Select(u => u.Username);
                    Console.WriteLine($"  {role.RoleID} {role.RoleName}: group {role.RoleGroupID}, {role.Status}, public {role.IsPublic}, auto {role.AutoAssignment}, users [{string.Join(", ", members)}]");
                }
            }

            if (site?.ContainsKey("Cache") == true)
            {
                Console.WriteLine("Cache:");
                foreach (var key in site.GetValue<SettingsDictionary>("Cache").Keys)
                {
                    Console.WriteLine("  " + key + " = " + (DataCache.GetCache<object>(key) ?? "(cleared)"));
                }
            }

            var home = context.Portal == null ? null : FolderManager.Instance.GetFolder(context.Portal.PortalId, "");
            if (home != null)
            {
                Console.WriteLine("Files:");
                foreach (var file in Directory.GetFiles(home.PhysicalPath, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var info = FileManager.Instance.GetFile(file);
                    Console.WriteLine($"  {info.FileId} {info.RelativePath} ({info.Size} bytes)");
                }
            }

            Console.WriteLine("Log:");
            foreach (var entry in context.LogEntries)
            {
                Console.WriteLine("  " + entry.Key + ": " + entry.Value);
            }
        }
    }
}

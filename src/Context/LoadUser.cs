/*
 * Loads one or more users into the action context. Execute splits the comma-separated Id list and
 * looks each id up. When Portal is empty it searches every portal; otherwise it searches the
 * portal chosen by DeterminePortal. Each found user's id is appended to context.Users, and ids
 * that match no user are skipped without error.
 */
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Services.FileSystem;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System.Web;


namespace SelteRo.Common.Actions.Context
{
    public class LoadUser : IoCInjectable, IActionImpl
    {
        #region IoC services
        [IoCServiceAttribute]
        protected IUserService UserService { get; set; }

        [IoCServiceAttribute]
        protected IPortalService PortalService { get; set; }
        #endregion IoC services

        #region Parameters
        [ActionParameter(ApplyTokens = true)]
        public string Id { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string Portal { get; set; }

        #endregion

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {

        }

        public IActionResult Execute(ActionContext context)
        {
            var strIds = Id.SplitAndTrim(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            var dnnPortal = DeterminePortal(Portal);
            foreach (string strId in strIds)
            {
                UserInfo dnnUsr;
                if (string.IsNullOrEmpty(Portal))
                {
                    dnnUsr = UserService.FindOnAllPortals(strId);
                }
                else
                {
                    dnnUsr = UserService.FindOnPortal(strId, dnnPortal.PortalId);
                }
                if (dnnUsr != null)
                {
                    context.Users.Add(dnnUsr.UserID);
                    // This is set on every hit, so context.User ends as the last id in the list
                    // that resolved to a user.
                    context.User = dnnUsr;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolution order is: first, a portal whose name matches, taking the first entry of a
        /// first page of up to 100 results; next, the text read as a numeric portal id; last, the
        /// current HTTP request's portal, or portal id -1 when there is no request. For example,
        /// "3" with no portal named "3" gives the settings for portal 3.
        /// </summary>
        private PortalSettings DeterminePortal(string portalNameOrId)
        {
            if (string.IsNullOrEmpty(portalNameOrId))
            {
                return HttpContext.Current == null ? new PortalSettings(-1) : PortalService.GetCurrentPortal(HttpContext.Current);
            }
            else
            {
                int totalRecords = 0;
                var dnnPortals = PortalController.GetPortalsByName(portalNameOrId, 0, 100, ref totalRecords);
                if (dnnPortals.Count > 0)
                {
                    var dnnPortal = (PortalInfo)dnnPortals[0];
                    return new PortalSettings(dnnPortal.PortalId);
                }
                else if (int.TryParse(portalNameOrId, out int portalId))
                {
                    return new PortalSettings(portalId);
                }
                else
                {
                    return HttpContext.Current == null ? new PortalSettings(-1) : PortalService.GetCurrentPortal(HttpContext.Current);
                }
            }
        }
    }
}

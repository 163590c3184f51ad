using System;
using System.Collections.Generic;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common
{
    /// <summary>
    /// What a text is tokenized against: the workflow's tokens, the site objects and extra
    /// token sources, and how inserted values are encoded.
    /// </summary>
    public class TokenParameters
    {
        public TokenParameters()
        {
        }

        public TokenParameters(ActionContext context)
        {
            ActionContext = context;
            User = context.User;
            Portal = context.Portal;
            Page = context.Page;
            Module = context.Module;
            AppInfo = context.AppInfo;
        }

        public ActionContext ActionContext { get; set; }

        public TokenUtil.eTokenContext Context { get; set; } = TokenUtil.eTokenContext.Default;

        public UserInfo User { get; set; }

        public PortalSettings Portal { get; set; }

        public PortalSettings PortalSettings
        {
            get { return Portal; }
            set { Portal = value; }
        }

        public TabInfo Page { get; set; }

        public ModuleInfo Module { get; set; }

        public AppInfo AppInfo { get; set; }

        /// <summary>
        /// Tokens are read with the rights of the user they describe.
        /// </summary>
        public bool AccessAsUser { get; set; }

        /// <summary>
        /// Token sources asked first, in order; the first value that is not null is used.
        /// </summary>
        public List<Func<TokenDefinition, object>> FnTokenize { get; set; } = new List<Func<TokenDefinition, object>>();
    }
}

// Stand-in for the host platform's portal store (DotNetNuke): portals kept in memory; a request
// belongs to the portal whose alias is its host name.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Web;
using DotNetNuke.Abstractions.Portals;
using DotNetNuke.Framework;

namespace DotNetNuke.Entities.Portals
{
    public interface IPortalController
    {
        int AddPortal(PortalInfo portal);

        PortalInfo GetPortal(int portalId);

        ArrayList GetPortals();

        IPortalSettings GetCurrentSettings();

        PortalSettings GetCurrentPortalSettings();
    }

    public class PortalController : ServiceLocator<IPortalController, PortalController>, IPortalController
    {
        private static readonly ConcurrentDictionary<int, PortalInfo> Portals = new ConcurrentDictionary<int, PortalInfo>();
        private static int lastId = -1;

        public int AddPortal(PortalInfo portal)
        {
            portal.PortalId = Interlocked.Increment(ref lastId);
            Portals[portal.PortalId] = portal;
            return portal.PortalId;
        }

        public PortalInfo GetPortal(int portalId)
        {
            return Portals.TryGetValue(portalId, out var portal) ? portal : null;
        }

        public ArrayList GetPortals()
        {
            return new ArrayList(Portals.Values.OrderBy(p => p.PortalId).ToArray());
        }

        public IPortalSettings GetCurrentSettings()
        {
            return FromRequest(HttpContext.Current);
        }

        /// <summary>
        /// This stub builds new settings from the request's host name on each call, and gives null
        /// when no portal has that alias; DotNetNuke returns the settings it stored for the current
        /// request.
        /// </summary>
        public PortalSettings GetCurrentPortalSettings()
        {
            return FromRequest(HttpContext.Current);
        }

        public static ArrayList GetPortalsByName(string nameToMatch, int pageIndex, int pageSize, ref int totalRecords)
        {
            var found = Portals.Values.Where(p => string.Equals(p.PortalName, nameToMatch, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.PortalId).ToList();
            totalRecords = found.Count;
            return new ArrayList(found.Skip(pageIndex * pageSize).Take(pageSize).ToArray());
        }

        internal static PortalSettings FromRequest(HttpContext context)
        {
            return FromAlias(context?.Request.Url.Authority);
        }

        /// <summary>
        /// Only each portal's one default alias is matched here, whereas a DotNetNuke portal may
        /// have several aliases.
        /// </summary>
        internal static PortalSettings FromAlias(string alias)
        {
            var portal = Portals.Values.FirstOrDefault(p => alias != null && string.Equals(p.DefaultPortalAlias, alias, StringComparison.OrdinalIgnoreCase));
            return portal == null ? null : new PortalSettings(portal.PortalId);
        }
    }
}

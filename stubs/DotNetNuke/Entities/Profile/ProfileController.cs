// Stand-in for the host platform's profile store (DotNetNuke): the profile property definitions of
// each portal, kept in memory; the values are saved with the user.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Entities.Profile
{
    public static class ProfileController
    {
        private static readonly ConcurrentDictionary<int, ProfilePropertyDefinition> Definitions = new ConcurrentDictionary<int, ProfilePropertyDefinition>();
        private static int lastId;

        public static int AddPropertyDefinition(ProfilePropertyDefinition definition)
        {
            definition.PropertyDefinitionId = Interlocked.Increment(ref lastId);
            Definitions[definition.PropertyDefinitionId] = definition.Clone();
            return definition.PropertyDefinitionId;
        }

        public static ProfilePropertyDefinition GetPropertyDefinitionByName(int portalId, string name)
        {
            return Definitions.Values.FirstOrDefault(d => d.PortalId == portalId && string.Equals(d.PropertyName, name, StringComparison.OrdinalIgnoreCase))?.Clone();
        }

        public static void UpdateUserProfile(UserInfo user, IEnumerable<ProfilePropertyDefinition> properties)
        {
            UserController.SaveProfile(user, new UserProfile { ProfileProperties = properties.Select(p => p.Clone()).ToList() });
        }

        /// <summary>
        /// Every property defined for the user's portal, with the value saved for the user.
        /// </summary>
        internal static UserProfile ReadProfile(UserInfo saved)
        {
            var properties = Definitions.Values.Where(d => d.PortalId == saved.PortalID).OrderBy(d => d.PropertyDefinitionId).Select(d => d.Clone()).ToList();
            foreach (var property in properties)
            {
                property.PropertyValue = saved.Profile.GetProperty(property.PropertyName)?.PropertyValue;
            }

            return new UserProfile { ProfileProperties = properties };
        }
    }
}

// Stand-in for the host platform's user profile (DotNetNuke): the profile properties of one user.
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Entities.Profile;

namespace DotNetNuke.Entities.Users
{
    public class UserProfile
    {
        public List<ProfilePropertyDefinition> ProfileProperties { get; set; } = new List<ProfilePropertyDefinition>();

        public ProfilePropertyDefinition GetProperty(string propertyName)
        {
            return ProfileProperties.FirstOrDefault(p => string.Equals(p.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));
        }

        public void SetProfileProperty(string propertyName, string propertyValue)
        {
            var property = GetProperty(propertyName);
            if (property != null)
            {
                property.PropertyValue = propertyValue;
            }
        }
    }
}

// Stand-in for the host platform's profile property (DotNetNuke): the definition of a portal's
// profile field and, on a user's profile, its value.
namespace DotNetNuke.Entities.Profile
{
    public class ProfilePropertyDefinition
    {
        public int PropertyDefinitionId { get; set; } = -1;

        public int PortalId { get; set; }

        public string PropertyName { get; set; }

        /// <summary>
        /// The id of the entry of the "DataType" list, such as Text, Country or Image.
        /// </summary>
        public int DataType { get; set; }

        public string PropertyValue { get; set; }

        public ProfilePropertyDefinition Clone()
        {
            return (ProfilePropertyDefinition)MemberwiseClone();
        }
    }
}

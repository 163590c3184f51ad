// Stand-in for the application framework's access to credential entry values (PlantAnApp).
using PlantAnApp.Connectors.Models;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;

namespace PlantAnApp.Connectors.Services
{
    public static class ConnectorDataValueAccess
    {
        /// <summary>
        /// The entry's value converted to T; a missing value gives the default, or throws when
        /// required.
        /// </summary>
        public static T GetValue<T>(ConnectorInfo entry, string key, T defaultValue, bool required)
        {
            if (entry?.Data != null && entry.Data.TryGetValue(key, out var value) && value != null)
            {
                return (T)ValueConverter.Convert(value, typeof(T));
            }

            if (required)
            {
                throw new InternalException("The credential entry has no value " + key + ".", "The credentials are incomplete.");
            }

            return defaultValue;
        }
    }
}

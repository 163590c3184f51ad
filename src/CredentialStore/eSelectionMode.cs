/*
 * Chooses whether an item is picked by its id or by its name.
 */
namespace SelteRo.Common.Actions.CredentialStore
{
    public enum eSelectionMode
    {
        /// <summary>
        /// The numbers are set explicitly, so reordering members keeps each value.
        /// </summary>
        ById = 0,
        ByName = 1
    }
}

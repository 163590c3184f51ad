namespace SelteRo.Common.Actions.UserManagement
{
    /// <summary>
    /// Values of UserRegistration's Authorization setting that decide the approval themselves;
    /// any other value follows the portal's registration type.
    /// </summary>
    public static class UserRegistrationTypes
    {
        public const string Authorize = "Authorize";

        public const string NoAuthorize = "NoAuthorize";
    }
}

// Stand-in for the shared services library's form field types (SelteRo.Common2): the type names
// the form engine gives its standard fields.
namespace SelteRo.Common2.EntryPoint
{
    public static class CommonFormFieldType
    {
        public const string UserName = "open-username";

        public const string Email = "open-email";

        public const string PasswordFormField = "open-password";

        public const string Password_ConfirmPasswordFormField = "open-password-confirm";
    }
}

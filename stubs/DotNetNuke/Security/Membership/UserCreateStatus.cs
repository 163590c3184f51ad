// Stand-in for the host platform's user creation result (DotNetNuke).
namespace DotNetNuke.Security.Membership
{
    public enum UserCreateStatus
    {
        Success,
        InvalidUserName,
        DuplicateUserName,
        InvalidPassword
    }
}

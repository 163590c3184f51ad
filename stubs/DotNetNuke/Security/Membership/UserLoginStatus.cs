// Stand-in for the host platform's login result (DotNetNuke).
namespace DotNetNuke.Security.Membership
{
    public enum UserLoginStatus
    {
        LOGIN_FAILURE,
        LOGIN_SUCCESS,
        LOGIN_SUPERUSER,
        LOGIN_USERLOCKEDOUT,
        LOGIN_USERNOTAPPROVED
    }
}

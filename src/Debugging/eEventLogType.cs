/*
 * Six event log kinds, each pinned to a fixed number from 0 to 5.
 */
namespace SelteRo.Common.Actions.Debugging
{
    public enum eEventLogType
    {
        ADMIN_ALERT = 0,
        HOST_SQL_EXECUTED = 1,
        USER_CREATED = 2,
        USER_UPDATED = 3,
        USER_IMPERSONATED = 4,
        USER_DELETED = 5,
    }
}

using SelteRo.Common.Actions.UserManagement;
using SelteRo.Common2.Services.Dnn;
using SelteRo.Common2.Services.Security.Cryptography;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using ElveZa.Exceptions;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lib.Orm.ActiveTable;
using System.Web;


namespace SelteRo.Common.Actions.UserManagement.Models
{
}

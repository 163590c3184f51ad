using SelteRo.Common.Actions.UserManagement;
using SelteRo.Common2.Services.Dnn;
using SelteRo.Common2.Services.Security.Cryptography;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Lib.Orm.ActiveTable;
using System.Web;


namespace SelteRo.Common.Actions.UserManagement.Models
{
}

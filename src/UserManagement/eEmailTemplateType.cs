/*
 * Chooses the default or a custom email template.
 */
using SelteRo.Common.ItemDataSources;
using PlantAnApp.Lib.Helpers.Types;
using System.Web;

namespace SelteRo.Common.Actions.UserManagement
{
    public enum eEmailTemplateType
    {
        Default = 0,
        Custom = 1
    }
}

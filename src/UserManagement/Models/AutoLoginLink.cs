/*
 * Maps rows of the auto-login link table to objects through the ActiveTable base class, which the
 * controller uses to look a link up by property and to save it. Each row ties a user to a stored
 * hash, a redirect tab and query string, a login count limit and a validity window.
 */
using PlantAnApp.Lib.Orm.ActiveTable;
using PlantAnApp.Lib.Orm.ActiveTable.Attributes;
using System;



namespace SelteRo.Common.Actions.UserManagement.Models
{
    [Table("SelteRo_UserManagement_AutoLoginLinks")]
    public class AutoLoginLink : ActiveTableBase<AutoLoginLink>
    {
        [PrimaryKey(true, IsIdentity = true)]
        public int Id { get; set; }
        [Field]
        public int UserId { get; set; }
        [Field]
        public string Hash { get; set; }
        [Field]
        public string QueryString { get; set; }
        [Field]
        public int TabId { get; set; }
        /// <summary>
        /// Zero means no limit: the controller enforces the cap only when this value is positive.
        /// </summary>
        [Field]
        public int NumberOfLogins { get; set; }
        [Field]
        public int NumberOfLoginsUsed { get; set; }
        [Field]
        public DateTime StartDate { get; set; }
        [Field]
        public DateTime EndDate { get; set; }
        [Field]
        public DateTime CreatedOn { get; set; }
    }
}

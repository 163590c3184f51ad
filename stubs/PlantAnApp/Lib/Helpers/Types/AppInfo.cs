// Stand-in for the application framework's description of the running app (PlantAnApp).
namespace PlantAnApp.Lib.Helpers.Types
{
    public class AppInfo
    {
        /// <summary>
        /// The app's code, such as AFORM or AGRID.
        /// </summary>
        public string Code { get; set; }
    }
}

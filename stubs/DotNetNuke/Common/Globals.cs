// Stand-in for the host platform's global helpers (DotNetNuke).
using System;

namespace DotNetNuke.Common
{
    public static class Globals
    {
        /// <summary>
        /// The folder the site runs from.
        /// </summary>
        public static string ApplicationMapPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
    }
}

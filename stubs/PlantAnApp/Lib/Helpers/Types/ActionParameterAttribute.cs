// Stand-in for the application framework's parameter attribute (PlantAnApp).
using System;
using SelteRo.Common;

namespace PlantAnApp.Lib.Helpers.Types
{
    /// <summary>
    /// Where a parameter is shown or used by the designer; the engine binds every scope the same way.
    /// </summary>
    public enum eActionParameterScope
    {
        Both = 0,
        Parameters,
        Settings,
        Configuration,
        Initialization,
        Instance,
        Setup,
        Global,
        Compose,
        JavaScriptOnly,
        OnlyActionEvent
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ActionParameterAttribute : Attribute
    {
        /// <summary>
        /// The setting the value is read from; the property name when empty.
        /// </summary>
        public string Name { get; set; }

        public bool ApplyTokens { get; set; }

        public eActionParameterScope Scope { get; set; }

        public bool IsOutputToken { get; set; }

        public bool IsRequired { get; set; }

        /// <summary>
        /// The designer offers the form's fields for the value.
        /// </summary>
        public bool IsField { get; set; }

        public TokenUtil.eTokenContext TokenContext { get; set; } = TokenUtil.eTokenContext.Default;
    }
}

// Stand-in for the application framework's action engine (PlantAnApp): the part of the form and
// page engine that runs stored action lists.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlantAnApp.Lib.Helpers.Types
{
    /// <summary>
    /// A stored list of actions, run in order.
    /// </summary>
    public class ActionEvent
    {
        public ActionEvent(IList<IActionInfoBase> actions)
        {
            Actions = actions ?? new List<IActionInfoBase>();
        }

        public IList<IActionInfoBase> Actions { get; }

        public bool HasActions
        {
            get { return Actions.Count > 0; }
        }

        /// <summary>
        /// The first result ends the list and is returned; a result to continue with lets the
        /// list go on and is returned at its end when nothing else came.
        /// </summary>
        public IActionResult Execute(ActionContext context)
        {
            IActionResult lastContinued = null;
            foreach (var action in Actions)
            {
                var result = action.Execute(context);
                if (result is ActionResultAndContinue)
                {
                    lastContinued = result;
                }
                else if (result != null)
                {
                    return result;
                }
            }

            return lastContinued;
        }
    }

    public interface IActionInfoBase
    {
        ActionDefinition Definition { get; }

        IActionResult Execute(ActionContext context);
    }

    /// <summary>
    /// The action type as the engine registers it: its settings and the definitions of its
    /// parameters.
    /// </summary>
    public class ActionDefinition
    {
        public string Id { get; set; }

        public StringsDictionary Settings { get; set; } = new StringsDictionary();

        public IList<ActionParameterDefinition> Parameters { get; set; } = new List<ActionParameterDefinition>();
    }

    public class ActionParameterDefinition
    {
        public string Id { get; set; }

        public SettingsDictionary Settings { get; set; } = new SettingsDictionary();
    }

    /// <summary>
    /// One stored action: the type name of its IActionImpl and the settings the designer saved.
    /// </summary>
    public class ActionInfo : IActionInfoBase
    {
        public string Type { get; set; }

        public SettingsDictionary Settings { get; set; } = new SettingsDictionary();

        public ActionDefinition Definition { get; set; } = new ActionDefinition();

        /// <summary>
        /// Reads an action as a workflow stores it: Type, Settings and the optional Definition
        /// (Id, Settings, Parameters).
        /// </summary>
        public static ActionInfo FromSettings(SettingsDictionary stored)
        {
            var info = new ActionInfo
            {
                Type = stored.GetValue("Type", ""),
                Settings = stored.GetValue("Settings", new SettingsDictionary())
            };

            var definition = stored.GetValue("Definition", new SettingsDictionary());
            info.Definition = new ActionDefinition
            {
                Id = definition.GetValue("Id", info.Type),
                Settings = new StringsDictionary(definition.GetValue("Settings", new SettingsDictionary())
                    .ToDictionary(kvp => kvp.Key, kvp => (string)ValueConverter.Convert(kvp.Value, typeof(string)))),
                Parameters = definition.GetValue("Parameters", new List<object>())
                    .Select(p => new SettingsDictionary((IDictionary<string, object>)p))
                    .Select(p => new ActionParameterDefinition { Id = p.GetValue("Id", ""), Settings = p.GetValue("Settings", new SettingsDictionary()) })
                    .ToList()
            };
            return info;
        }

        public IActionResult Execute(ActionContext context)
        {
            var action = ActionParameterBinder.CreateAction(this);
            ActionParameterBinder.Bind(action, this, context);
            action.Init(Definition.Settings, Settings);
            return action.Execute(context);
        }
    }
}

/*
 * Runs a command line through cmd.exe by setting the inherited process application and arguments
 * and then handing off to the base process action. Internal failures are written to the output
 * token, when one is named, and then rethrown.
 */
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Shell
{
    public class ExecuteCmdLine : ExecuteProcess
    {
        [ActionParameter(Scope = eActionParameterScope.Both, ApplyTokens =true)]
        public string Command { get; set; }

        public override void Init(PlantAnApp.Lib.Helpers.Types.StringsDictionary settings, PlantAnApp.Lib.Helpers.Types.SettingsDictionary parameters)
        {
            base.Init(settings, parameters);

        }

        public override IActionResult Execute(ActionContext context)
        {
            Application = "cmd.exe";
            // The /C switch makes cmd.exe run the command text and then exit.
            Arguments = "/C "+Command;
            try
            {
                base.Execute(context);
            }
            catch(PlantAnApp.Exceptions.InternalException iex)
            {
                if (!string.IsNullOrEmpty(OutputTokenName))
                    context[OutputTokenName] = "Command line execution error:\n" + iex.Message;
                throw;
            }
            return null;
        }
    }
}

/*
 * Runs a nested action list and turns an error result into an exception, unless the error asks to
 * be returned as it is. Any exception, whether from the list or raised here, is stored on the
 * context and handed to the OnError list when that list has actions; otherwise it is rethrown.
 */
using DotNetNuke.Entities.Modules;
using DotNetNuke.Services.Exceptions;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System;

namespace SelteRo.Common.Actions.Flow
{
    public class ExecuteActions : IActionImpl
    {
        [ActionParameter(ApplyTokens = false)]
        public ActionEvent ActionList { get; set; }

        [ActionParameter]
        public ActionEvent OnError { get; set; }

        #region Action methods

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            try
            {
                var actionResult = ActionList.Execute(context);
                
                // The result may be an ErrorMessage itself or one wrapped in an adapter; both
                // forms are checked.
                var errorMessage = (actionResult as IUnwrapableActionAdapter)?.Unwrap<ErrorMessage>() ?? actionResult as ErrorMessage;
                if (errorMessage != null)
                {
                    if (errorMessage.ReturnCurrentError)
                    {
                        return errorMessage;
                    }

                    // Throwing sends the error into the catch below, so OnError handles it like
                    // any other failure.
                    throw new Exception(errorMessage.Error);
                }

                return actionResult;
            }
            catch (Exception exc)
            {
                // The failure is stored before OnError runs so the error actions can read it from
                // the context.
                context.CurrentException = exc;

                //Execute failure actions
                if (OnError?.HasActions ?? false)
                {
                    return OnError.Execute(context);
                }

                // A bare rethrow keeps the original stack trace for callers.
                throw;
            }
        }
        #endregion
    }
}

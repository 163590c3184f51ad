/*
 * Repeats a nested action list while a token expression stays true and, if given, until a
 * repetition count runs out. The 1-based pass number is exposed under BaseNameToken plus
 * ":CurrentLoopNumber". Each pass runs in a fork of the context, and after a clean pass values are
 * copied back according to ContextBehavior. A non-null result from the list, or one from OnError
 * after a failure, ends the loop and is returned; ContinueOnError instead logs the failure and
 * moves on. The counter value is removed before each return or rethrow inside the loop and at
 * normal exit.
 */
using DotNetNuke.Entities.Modules;
using DotNetNuke.Services.Exceptions;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System;
using System.Linq;

namespace SelteRo.Common.Actions.Flow
{
    /// <summary>
    ///     Executes a list of actions in a loop
    ///     The token [BaseNameToken:CurrentLoopNumber] will store the current iteration.
    /// </summary>
    internal class LoopActions : IActionImpl
    {
        public enum eContextTokensBehavior
        {
            UpdateAllTokens = 0,          // All new Tokens created in this context, copied back to the parent context
            /// <summary>
            /// Nothing is copied back, so each pass forks from a parent that earlier passes did not
            /// change.
            /// </summary>
            NoPreserve = 1,
            UpdateInitialContextTokens = 2 // Only tokens existent in the context before calling this action will be copied back to the parent
        }  


        [ActionParameter(ApplyTokens = false)]
        public string EndCondition { get; set; }

        [ActionParameter(ApplyTokens = false)]
        public string Repetitions { get; set; }

        [ActionParameter(ApplyTokens = false)]
        public ActionEvent ActionList { get; set; }

        /// <summary>
        ///     A token that indicates the iteration number will be created under this name.
        ///     BaseNameToken+:CurrentLoopNumber indicates the current iteration number.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string BaseNameToken { get; set; }

        [ActionParameter(ApplyTokens = false)]
        public bool ContinueOnError { get; set; }

        [ActionParameter(ApplyTokens = false)]
        public ActionEvent OnError { get; set; }

        [ActionParameter]
        public eContextTokensBehavior ContextBehavior { get; set; }

        #region Action methods

        public IActionResult Execute(ActionContext context)
        {
            int intRepetitions;
            int loopNumber = 1;

            // The name is required because the counter key is built from it.
            if (string.IsNullOrEmpty(BaseNameToken))
            {
                throw new InternalException("Base Name Token property was empty. Please check the action configuration again.",
                    "We encountered a problem. If this persists please contact the administrator.");
            }

            string strCurrentNumberKey = BaseNameToken + ":CurrentLoopNumber";

            // An existing key is taken to mean a loop with this name is already running, such as a
            // nested loop reusing the name. The check comes before anything is set, so the outer
            // counter stays untouched.
            if (context.DataStore.ContainsKey(strCurrentNumberKey))
            {
                throw new InternalException("A loop with the name " + BaseNameToken + " already exists!",
                    "We encountered a problem. If this persists please contact the administrator.");
            }

            if (Repetitions.IsNullOrEmpty() && EndCondition.IsNullOrEmpty())
            {
                return null;
            }

            // -1 marks an unlimited count, so only EndCondition stops the loop.
            if (Repetitions.IsNullOrEmpty())
            {
                intRepetitions = -1;
            }
            else
            {
                // The count is token-resolved before parsing, though the error message shows the
                // raw text.
                if (!int.TryParse(context.ApplyAllTokens(Repetitions), out intRepetitions))
                {
                    throw new InternalException("Repetition number could not be parsed. Repetition number provided " + Repetitions,
                        "We encountered a problem. If this persists please contact the administrator.");
                }

                if (intRepetitions <= 0)
                {
                    throw new InternalException($"Repetition number can not be zero or a negative integer. Repetition number provided {intRepetitions}",
                        "We encountered a problem. If this persists please contact the administrator.");
                }
            }
            if (EndCondition.IsNullOrEmpty())
            {
                // With only a count given, the condition defaults to always true. The default is
                // written back to the property, so it stays set if this instance runs again.
                EndCondition = "true";
            }

            // The counter is set before the first condition check so EndCondition can refer to it.
            context[strCurrentNumberKey] = loopNumber;
            //While loop number is smaller than repetitions and the evaluation of the EndCondition is true
            TokenParameters parameters = new TokenParameters(context);

            // A count of 3 goes 3, 2, 1 and then 0 after the third pass, giving three passes; -1
            // is never decremented, so it never reaches 0.
            while ((intRepetitions != 0) && (TokenUtil.EvaluateTokenExpression(EndCondition, parameters)))
            {
                // Each pass gets its own fork, and its changes reach the parent only through the
                // copy-back below.
                ActionContext newContext = context.Fork();
                IActionResult result;
                try
                {
                    //Execute the action list
                    result = ActionList.Execute(newContext);

                    var errorMessage = (result as IUnwrapableActionAdapter)?.Unwrap<ErrorMessage>() ?? result as ErrorMessage;

                    if (errorMessage != null)
                    {
                        if (errorMessage.ReturnCurrentError)
                        {
                            context.DataStore.Remove(strCurrentNumberKey);
                            return errorMessage;
                        }

                        // A non-returning error is raised so OnError and ContinueOnError apply to
                        // it as to any exception.
                        throw new Exception(errorMessage.Error);
                    }
                    switch (ContextBehavior)
                    {
                        case eContextTokensBehavior.UpdateAllTokens:
                            // Every value in the fork is copied up except the counter, which the
                            // loop itself maintains.
                            foreach (var token in newContext.DataStore.Keys)
                            {
                                if (token.Equals(strCurrentNumberKey, StringComparison.InvariantCultureIgnoreCase))
                                    continue;
                                context[token] = newContext[token];
                            }
                            break;
                        case eContextTokensBehavior.UpdateInitialContextTokens:
                            // The keys are taken as a list first because writing context[key]
                            // changes the dictionary being enumerated, which would otherwise
                            // throw.
                            foreach (var key in context.DataStore.Keys.ToList())
                            {
                                ContextField val;

                                if (newContext.DataStore.TryGetValue(key, out val))
                                {
                                    context[key] = val;
                                }
                            }
                            break;
                    }
                }
                //If an exception is generated
                catch (Exception ex)
                {
                    // OnError runs on the failed pass's fork, and nothing from that fork is copied
                    // back.
                    result = OnError?.Execute(newContext);
                    if (ContinueOnError)
                    {
                        // With ContinueOnError set, the failure is logged with its pass number,
                        // OnError's result is discarded, and the loop goes on.
                        Exceptions.LogException(new Exception($"Failed to execute actions in the loop number {loopNumber}", ex));
                        result = null;
                    }
                    else
                    {
                        if (result != null)
                        {
                            context.DataStore.Remove(strCurrentNumberKey);
                            return result;
                        }
                        else
                        {
                            // With no error result to return, the original exception is rethrown
                            // after the counter is cleared.
                            context.DataStore.Remove(strCurrentNumberKey);
                            throw;
                        }
                    }
                }
                //If a stop execution or do job result is returned in any action
                if (result != null)
                {
                    // Any non-null result, such as the NoOp from StopExecution, ends the loop and
                    // is passed up.
                    context.DataStore.Remove(strCurrentNumberKey);
                    return result;
                }


                // The counter advances before the condition is checked again; after the first pass
                // it reads 2.
                loopNumber++;
                context[strCurrentNumberKey] = loopNumber;

                if (intRepetitions != -1)
                {
                    intRepetitions--;
                }
            }

            context.DataStore.Remove(strCurrentNumberKey);

            return null;

        }


        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }
        #endregion
    }
}

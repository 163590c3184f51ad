// Stand-in for the application framework's action results (PlantAnApp): plain data the page engine
// turns into a response.
using System.Collections.Generic;

namespace PlantAnApp.Lib.Helpers.Types
{
    public interface IUnwrapableActionAdapter
    {
        /// <summary>
        /// Returns the wrapped result when it is a T; with recursive, adapters inside adapters are
        /// opened too.
        /// </summary>
        T Unwrap<T>(bool recursive = true) where T : class, IActionResult;
    }

    /// <summary>
    /// Hands its result to the caller and lets the action list go on.
    /// </summary>
    public class ActionResultAndContinue : IActionResult, IUnwrapableActionAdapter
    {
        public ActionResultAndContinue(IActionResult result)
        {
            Result = result;
        }

        public IActionResult Result { get; }

        public T Unwrap<T>(bool recursive = true) where T : class, IActionResult
        {
            if (Result is T found)
            {
                return found;
            }

            return recursive ? (Result as IUnwrapableActionAdapter)?.Unwrap<T>(true) : null;
        }
    }

    public class ExecuteJavascript : IActionResult
    {
        public string JsCode { get; set; }
    }

    public class ErrorMessage : IActionResult
    {
        public string Error { get; set; }

        /// <summary>
        /// When set, flow actions hand the error up as it is instead of throwing it.
        /// </summary>
        public bool ReturnCurrentError { get; set; }
    }

    public class RawOutput : IActionResult
    {
        public string Content { get; set; }

        public IDictionary<string, string> Headers { get; set; }

        public string HttpCode { get; set; }
    }

    public class RedirectToUrl : IActionResult
    {
        public string Url { get; set; }

        public bool PushState { get; set; }

        public SerializableDictionary<string, object> Options { get; set; }
    }

    public class FormPostOnClientSide : IActionResult
    {
        public string FormHtml { get; set; }

        public bool Reset { get; set; }
    }
}

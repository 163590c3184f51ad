// Stand-in for the application framework's exception (PlantAnApp): the message is for the
// administrator, UserMessage is what a visitor sees.
using System;
using System.Web;

namespace PlantAnApp.Exceptions
{
    public class InternalException : Exception
    {
        public InternalException(string message, string userMessage = null, Exception innerException = null)
            : base(message, innerException)
        {
            UserMessage = userMessage;
        }

        /// <summary>
        /// The same, named as some callers write it: the administrator's text, then the visitor's.
        /// </summary>
        public InternalException(string adminMessage, string message)
            : this(adminMessage, message, null)
        {
        }

        public string UserMessage { get; }

        /// <summary>
        /// For a message that quotes input: visitors see it HTML-encoded, as a part of the page.
        /// </summary>
        public static InternalException WithHtmlEncode(string message)
        {
            return new InternalException(message, HttpUtility.HtmlEncode(message));
        }
    }
}

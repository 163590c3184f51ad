// Stand-in for the application framework's exception (PlantAnApp): the message is for the
// administrator, UserMessage is what a visitor sees.
using System;

namespace PlantAnApp.Exceptions
{
    public class InternalException : Exception
    {
        public InternalException(string message, string userMessage = null, Exception innerException = null)
            : base(message, innerException)
        {
            UserMessage = userMessage;
        }

        public string UserMessage { get; }
    }
}

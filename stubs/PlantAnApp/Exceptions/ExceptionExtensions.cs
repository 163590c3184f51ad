// Stand-in for the application framework's exception helpers (PlantAnApp).
using System;
using System.Text;

namespace PlantAnApp.Exceptions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The messages of the exception and all its inner exceptions, then the outer stack trace.
        /// </summary>
        public static string FlattenException(this Exception exception)
        {
            var sb = new StringBuilder();
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                sb.AppendLine(ex.GetType().Name + ": " + ex.Message);
            }

            return sb.Append(exception?.StackTrace).ToString();
        }
    }
}

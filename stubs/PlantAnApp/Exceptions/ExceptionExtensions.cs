// Stand-in for the application framework's exception helpers (PlantAnApp).
using System;
using System.Collections.Generic;

namespace PlantAnApp.Exceptions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The type and message of the exception and of each inner exception, outermost first.
        /// </summary>
        public static string FlattenException(this Exception exception)
        {
            var parts = new List<string>();
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                parts.Add(ex.GetType().Name + ": " + ex.Message);
            }

            return string.Join(" ---> ", parts);
        }
    }
}

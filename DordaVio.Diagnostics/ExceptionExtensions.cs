using System;
using System.Text;

namespace DordaVio.Diagnostics
{
    /// <summary>
    /// Describes exceptions for the log.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception's type, message and stack trace, followed by those of its inner exceptions
        /// (every inner exception of an <see cref="AggregateException"/>).
        /// </summary>
        public static string GetDetailedDescription(this Exception exception)
        {
            var builder = new StringBuilder();
            Describe(exception, builder, 0);
            return builder.ToString();
        }

        private static void Describe(Exception exception, StringBuilder builder, int depth)
        {
            if (depth > 0)
            {
                builder.AppendLine().Append("Inner exception (").Append(depth).Append("): ");
            }

            builder.Append(exception.GetType().FullName).Append(": ").Append(exception.Message);
            if (exception.StackTrace != null)
            {
                builder.AppendLine().Append(exception.StackTrace);
            }

            if (exception is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    Describe(inner, builder, depth + 1);
                }
            }
            else if (exception.InnerException != null)
            {
                Describe(exception.InnerException, builder, depth + 1);
            }
        }
    }
}

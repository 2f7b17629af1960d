/*
 * Validation failure that names the offending field in Field, which is empty when no field is
 * given; the format overloads build Message with string.Format.
 */
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions
{
    public class ValidationException : Exception
    {
        /// <summary>
        /// This form and the inner-exception form leave Field null rather than empty.
        /// </summary>
        public ValidationException() { }
        public ValidationException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Two string arguments bind here rather than to the params overload, so they are taken as
        /// field and message, not as a format string.
        /// </summary>
        public ValidationException(string field, string message)
            : base(message)
        {
            this.Field = field;
        }

        public ValidationException(string message)
            : base(message)
        {
            this.Field = string.Empty;
        }

        /// <summary>
        /// For example, ("Name", "{0} exceeds {1}", 5, 3) gives Field "Name" and Message "5 exceeds
        /// 3".
        /// </summary>
        public ValidationException(string field, string format, params object[] args)
            : base(string.Format(format, args))
        {
            this.Field = field;
        }

        public ValidationException(string format, params object[] args)
            : base(string.Format(format, args))
        {
            this.Field = string.Empty;
        }
        public string Field { get; private set; }
    }
}

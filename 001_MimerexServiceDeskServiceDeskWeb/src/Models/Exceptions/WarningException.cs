/*
 * Validation subtype for warnings; each constructor forwards unchanged to the matching
 * ValidationException constructor, so Field and Message follow the same rules.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions
{
    /// <summary>
    /// A handler catching ValidationException also catches this, and with no parameterless or
    /// inner-exception constructor, every instance has Field assigned.
    /// </summary>
    public class WarningException : ValidationException
    {
        public WarningException(string field, string message)
            : base(field, message)
        {
        }

        public WarningException(string message)
            : base(message)
        {
        }

        public WarningException(string field, string format, params object[] args)
            : base(field, format, args)
        {
        }

        public WarningException(string format, params object[] args)
            : base(format, args)
        {
        }
    }
}

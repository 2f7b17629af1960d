/*
 * Formats a RequiredFieldsException for display, turning its missing fields into a quoted,
 * comma-separated list of localized titles inside the new-ticket message.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class RequiredFieldsExtensions
    {
        public static string GetNewTicketMessage(this RequiredFieldsException rex)
        {
            return string.Format(Localization.NewTicketMissingRequiredColumns, rex.GetEmptyColumns());
        }

        public static string GetEmptyColumns(this RequiredFieldsException rex)
        {
            // Example: titles Name and Email give "Name", "Email".
            return string.Join(", ", rex.Fields.Select(f => $"\"{f.LocalizedTitle}\""));            
        }   
    }
}

/*
 * Turns a ticket's details into an ordered list of label and value pairs for a two-column info
 * table. Labels come from the Localization resources and values from the TicketDetailsModel. The
 * deadline and creation timestamps are converted from UTC to the current user's local time.
 */
using Dapper;
using System.Collections.Generic;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class TicketInfoTableRowModel
    {
        public string Label { get; set; }
        public string Value { get; set; }

        public TicketInfoTableRowModel(string label, string value)
        {
            Label = label;
            Value = value;
        }

        /// <summary>
        /// Builds fourteen rows in a fixed order, so reordering the list reorders the table. Values
        /// pass through unchanged, and a null field becomes a row with a null value.
        /// </summary>
        public static List<TicketInfoTableRowModel> GetTicketInfoTableRows(TicketDetailsModel ticketDetail)
        {
            // Both date conversions read PersonPrincipal.Current, so they need a current principal
            // with local identity details. Both pass null as the second argument.
            return new List<TicketInfoTableRowModel>
            {
                new TicketInfoTableRowModel(Localization.RequestNumber, ticketDetail.sHdTicketMessageTag),
                new TicketInfoTableRowModel(Localization.NameTicket, ticketDetail.sHdTicket),
                new TicketInfoTableRowModel(
                    Localization.ResolveDeadline,
                    PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(ticketDetail.dHdTicketDeadline, null)
                ),
                new TicketInfoTableRowModel(Localization.Solver, ticketDetail.sHdTicketSolverPerson),
                new TicketInfoTableRowModel(Localization.Requester, ticketDetail.sHdTicketUser),
                new TicketInfoTableRowModel(Localization.Organization, ticketDetail.sUserAccount),
                new TicketInfoTableRowModel(Localization.Email, ticketDetail.sHdTicketUserEmail),
                new TicketInfoTableRowModel(Localization.Phone, ticketDetail.sHdTicketUserPhone),
                new TicketInfoTableRowModel(Localization.Mobile, ticketDetail.sHdTicketUserMobile),
                new TicketInfoTableRowModel(Localization.Service, ticketDetail.sHdSection),
                new TicketInfoTableRowModel(Localization.SLA, ticketDetail.sHdTicketSla),
                new TicketInfoTableRowModel(Localization.Priority, ticketDetail.Priority),
                new TicketInfoTableRowModel(Localization.Created, PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(ticketDetail.dHdTicket, null)),
                new TicketInfoTableRowModel(Localization.DeviceCode, ticketDetail.sHdTicketDeviceCode),
            };
        }
    }
}

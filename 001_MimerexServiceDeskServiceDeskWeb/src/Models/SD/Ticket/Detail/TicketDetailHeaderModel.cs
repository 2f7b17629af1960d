/*
 * Builds the display values for the ticket detail header view from a TicketDetailsModel passed to
 * the constructor. The constructor fills the base model's view path and name, and builds an
 * absolute link to the ticket's Index action. That link uses the current HTTP request's scheme, so
 * construction needs a live HttpContext. Each header property derives its text on read and shows
 * "-" where data is missing. The next-action values depend on whether the current user is only the
 * requester or a request participant.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.Ticket.Detail
{
    public class TicketDetailHeaderModel : DetailBaseHeaderInfoModel
    {
        public TicketDetailsModel TicketDetails { get; set; }

        /// <summary>
        /// Appends the account after a comma only when one is present; otherwise the requester name
        /// is shown alone.
        /// </summary>
        public string RequesterWithAccount =>
            !string.IsNullOrEmpty(this.TicketDetails.sUserAccount)
                ? this.TicketDetails.sHdTicketUser + ", " + this.TicketDetails.sUserAccount
                : this.TicketDetails.sHdTicketUser;

        public string RequestedForWithAccount =>
            !string.IsNullOrEmpty(this.TicketDetails.RequestedForAccountName)
                ? this.TicketDetails.RequestedForName + ", " + this.TicketDetails.RequestedForAccountName
                : this.TicketDetails.RequestedForName;

        public string SolverWithAccount
        {
            get
            {
                // With no solver id the text is "-". With a solver but no account on SolverPerson,
                // only the solver name is returned. SolverPerson is dereferenced only when a
                // solver id is set.
                string solver = this.TicketDetails.liHdTicketSolverPersonId != null
                    ? this.TicketDetails.sHdTicketSolverPerson
                    : "-";

                return this.TicketDetails.liHdTicketSolverPersonId != null
                    && this.TicketDetails.SolverPerson.Account != null
                        ? solver + ", " + this.TicketDetails.SolverPerson.Account.sAccount
                        : solver;
            }
        }

        public bool ShowSolverGroup
        {
            get { return tHdSection.HasSolverGroups(this.TicketDetails.liHdTicketHdSectionId); }
        }

        /// <summary>
        /// Zobrazení (ne)viditelnosti sloupce v hlavičce
        /// </summary>
        public bool ShowRequestedForHeaderColumn
        {
            get
            {
                // Evaluated for the signed-in identity, so the column can be shown to one user and
                // hidden from another on the same ticket.
                return PersonPrincipal.Current.LocalIdentity.Details.IsTicketRequestedForDifferent(
                    this.TicketDetails.iHdTicketId);
            }
        }

        public string NextAction
        {
            get
            {
                string nextAction = string.Empty;
                // Users who are only the requester or a participant see a separate
                // requester-facing next action instead of the internal one.
                if (this.TicketDetails.UserIsOnlyRequesterOrRequestParticipant)
                {
                    nextAction = string.IsNullOrEmpty(this.TicketDetails.NextActionForRequesterOnly)
                        ? "-"
                        : this.TicketDetails.NextActionForRequesterOnly;
                }
                else
                {
                    nextAction = string.IsNullOrEmpty(this.TicketDetails.NextAction)
                        ? "-"
                        : this.TicketDetails.NextAction;
                }
                return nextAction;
            }
        }

        public string NextActionDeadlineHoursLeft
        {
            get
            {
                string nextActionDeadline = string.Empty;
                if (this.TicketDetails.UserIsOnlyRequesterOrRequestParticipant)
                {
                    // For requester-only users, a deadline flagged as an internal target is hidden
                    // as "-" just like a missing one. Everyone else sees any non-null deadline.
                    nextActionDeadline = this.TicketDetails.NextActionDeadlineHoursLeft == null ||
                                         this.TicketDetails.IsNextActionInternalTarget
                        ? "-"
                        : this.TicketDetails.NextActionDeadlineHoursLeft.ToString().ToHoursAndMinutesFormat();
                }
                else
                {
                    nextActionDeadline = this.TicketDetails.NextActionDeadlineHoursLeft == null
                        ? "-"
                        : this.TicketDetails.NextActionDeadlineHoursLeft.ToString().ToHoursAndMinutesFormat();
                }
                return nextActionDeadline;
            }
        }

        public string BackColor
        {
            get
            {
                // A Default tile uses the section's hex colour with a "#" prefix, so "FF0000"
                // becomes "#FF0000". Every other tile type gets white.
                return this.TicketDetails.Section.TileType == SectionTileType.Default
                    ? "#" + TicketDetails.Section.TileColorHexaString
                    : "white";
            }
        }

        public TicketTagType TicketTag
        {
            get
            {
                // Returns null unless both colour and name are set, so the view must handle a
                // missing tag.
                if (string.IsNullOrEmpty(this.TicketDetails.TicketTagColor) ||
                    string.IsNullOrEmpty(this.TicketDetails.TicketTagName))
                    return null;

                return new TicketTagType
                {
                    Color = this.TicketDetails.TicketTagColor,
                    Name = this.TicketDetails.TicketTagName
                };
            }
        }

        public TicketDetailHeaderModel(TicketDetailsModel model)
        {
            this.TicketDetails = model;

            this.Path = "~/Views/Ticket/Detail/_Header.cshtml";
            this.Name = TicketDetails.ToString();
            UrlHelper urlHelper = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
            // Passing the request scheme makes Action return an absolute URL rather than a
            // relative path.
            this.Url = urlHelper.Action(
                "Index",
                "Ticket",
                new { id = model.iHdTicketId },
                System.Web.HttpContext.Current.Request.Url.Scheme
            );
        }
    }
}

/*
 * Builds the HTML message an approver sees. It serves either the live message for an existing
 * approval item or a preview assembled from a ticket state's template. Both paths turn "[$cid:N$]"
 * markers into links to the application's Document/Get action. The preview picks a template by
 * locale priority and evaluates it for the ticket. It then swaps the parts that are filled in
 * later (approvers, expiry, approve buttons, comment) for localized placeholder text.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Dapper;
using MODEL = Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.Global;
using System.Text.RegularExpressions;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes.AccessAuthorizeAttribute;
using System.ComponentModel.DataAnnotations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = ModulesCombination.SD)]
    public class ApprovalController : Infrastructure.Controller
    {
        public ApprovalController() : base(MODEL.SiteIds.Tickets, MODEL.AppIds.SD)
        {

        }

        /// <summary>
        /// Returns the real message of an approval item for the current person as raw content, not
        /// through a view.
        /// </summary>
        public ActionResult GetMessageForApprover(int approvalItemId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string messageForApprover = Mimerex.Hd.Approval.GetActualMessageForApproverForApprovalStep(
                scope.LegacyConnection, scope.LegacyTransaction,
                    approvalItemId,
                    PersonPrincipal.CurrentPersonId,
                    false,
                    false
                );

                messageForApprover = tAct.AddHtmlTags(messageForApprover, null, true);

                // The slash check avoids a doubled slash: with ApplicationPath "/sd", "[$cid:42$]"
                // becomes "/sd/Document/Get/42", and with "/" it becomes "/Document/Get/42".
                messageForApprover = System.Text.RegularExpressions.Regex.Replace(
                    messageForApprover,
                    @"\[\$cid:([0-9]+)\$\]",
                    $"{Request.ApplicationPath + (Request.ApplicationPath.EndsWith("/") ? "" : "/")}Document/Get/" + @"$1");

                return Content(StringLib.SetLinksTarget(messageForApprover, "_blank"));
            }
        }

        /// <summary>
        /// Previews a state's message before any approval item exists and renders it through the
        /// _MessageForApproverPreview partial. It applies the same cid rewrite as
        /// GetMessageForApprover, but not AddHtmlTags or SetLinksTarget.
        /// </summary>
        public ActionResult ShowMessageForApproverPreview(int ticketId, int stateId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {   
                string message = ApprovalController.GetMessageForApproverForState(ticketId, stateId, PersonPrincipal.CurrentPersonId);

                message = System.Text.RegularExpressions.Regex.Replace(
                    message,
                    @"\[\$cid:([0-9]+)\$\]",
                    $"{Request.ApplicationPath + (Request.ApplicationPath.EndsWith("/") ? "" : "/")}Document/Get/" + @"$1");
                    return PartialView("_MessageForApproverPreview", message);
            }
        }

        /// <summary>
        /// personId drives both the first-choice template locale and the culture of the placeholder
        /// texts; the default of 0 is passed straight into both.
        /// </summary>
        static public string GetMessageForApproverForState(int ticketId, int stateId, int personId = 0)
        {
            int defaultLocaleId = tLocale.GetDefaultDbLocaleId();

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Each branch of the union offers the state's approval template in one locale,
                // tagged Order 0 (the person's locale), 1 (the section's default language) or 2
                // (the database default). "top 1 ... order by" keeps the best one present. For
                // example, a person set to German with no German template, in a section defaulting
                // to English that has one, gets the English text with Order 1. If no branch
                // matches, the result is null.
                string messageTemplate = scope.Connection.QueryFirstOrDefault<string>(
                    @"
select top 1 template 
from 
(
    select 
		ts.LocalizedMessageForApproverTemplate as template,
		0 as [Order]
    from 
		vTicketStateLoc ts
		inner join tHdSection s on s.TicketTypeId = ts.TicketTypeId
		inner join tHdTicket t on t.liHdTicketHdSectionId = s.iHdSectionId
		inner join tPerson p on p.iPersonId = @personId
    where t.iHdTicketId = @ticketId 
		and ts.id = @stateId 
		and ts.IsApprovalState = 1 
        and ts.Removed IS NULL
		and p.iPersonLocaleId is not null
		and ts.TicketStateLocaleId = p.iPersonLocaleId

	union

	select 
		ts.LocalizedMessageForApproverTemplate as template,
		1 as [Order]
    from 
		vTicketStateLoc ts
		inner join tHdSection s on s.TicketTypeId = ts.TicketTypeId
		inner join tHdTicket t on t.liHdTicketHdSectionId = s.iHdSectionId
    where t.iHdTicketId = @ticketId 
		and ts.id = @stateId 
        and ts.Removed IS NULL
		and ts.IsApprovalState = 1 
		and s.DefaultLanguageId is not null
		and ts.TicketStateLocaleId = s.DefaultLanguageId

	union

	select 
		ts.LocalizedMessageForApproverTemplate as template,
		2 as [Order]
    from 
		vTicketStateLoc ts
		inner join tHdSection s on s.TicketTypeId = ts.TicketTypeId
		inner join tHdTicket t on t.liHdTicketHdSectionId = s.iHdSectionId
    where t.iHdTicketId = @ticketId 
		and ts.id = @stateId 
        and ts.Removed IS NULL
		and ts.IsApprovalState = 1 
		and ts.TicketStateLocaleId = @defaultLocaleId
) msg
order by msg.[Order]
                ",
                    new { ticketId = ticketId, stateId = stateId, personId = personId, defaultLocaleId = defaultLocaleId },
                    transaction: scope.Transaction);

                // A state without a template of its own sends the comment alone (Hd.Approval): the
                // preview shows its place.
                messageTemplate = messageTemplate ?? "<article id=\"MimerexApprovalCommentForApproverContent\"></article>";
                // Runs after the null fallback, so the template is never null here; only "\r\n"
                // pairs become <br>, and a lone "\n" is left as is.
                messageTemplate = messageTemplate.Replace("\r\n", "<br>");
                // This one culture is used both to evaluate the template and to look up every
                // placeholder resource string below.
                System.Globalization.CultureInfo ci = Mimerex.Hd.Db.GetPersonLanguageOrDefault(scope.LegacyConnection, scope.LegacyTransaction, personId);
                messageTemplate = Mimerex.API.SD.MessageTemplate.EvaluateMessageForApprover(messageTemplate, ticketId, null, ci, null);

                // The Contains test skips the regex when the marker is absent. The replacement
                // keeps the opening and closing tags ($1, $3) and puts an italic, localized
                // "<...>" notice between them. The non-greedy match stops at the first closing
                // tag, and without Singleline the dot does not cross a newline, so content
                // spanning lines stays unchanged.
                if (messageTemplate.Contains("MimerexApprovalStepCurrentApprovers")) {
                    Regex rx = new Regex(@"(<span id=""MimerexApprovalStepCurrentApprovers"">)(.*?)(</span>)");
                    messageTemplate = rx.Replace(messageTemplate, @"$1<i>&lt;" + Resources.Localization.ResourceManager.GetString("DoNotChangeWillBeAddedAutomatically", ci) + @"&gt;</i>$3");
                }

                if (messageTemplate.Contains("MimerexApprovalStepExpirationTime")) {
                    Regex rx = new Regex(@"(<span id=""MimerexApprovalStepExpirationTime"">)(.*?)(</span>)");
                    messageTemplate = rx.Replace(messageTemplate, @"$1<i>&lt;" + Resources.Localization.ResourceManager.GetString("DoNotChangeWillBeAddedAutomatically", ci) + @"&gt;</i>$3");
                }

                // The button markers are div elements rather than spans, and each one has its own
                // resource key for its notice.
                if (messageTemplate.Contains("MimerexApprovalStepApproveByFormButton")) {
                    Regex rx = new Regex(@"(<div id=""MimerexApprovalStepApproveByFormButton"">)(.*?)(</div>)");
                    messageTemplate = rx.Replace(messageTemplate, @"$1<i>&lt;" + Resources.Localization.ResourceManager.GetString("DoNotChangeFormButtonWillBeAddedAutomatically", ci) + @"&gt;</i>$3");
                }

                if (messageTemplate.Contains("MimerexApprovalStepApproveByEmailButton")) {
                    Regex rx = new Regex(@"(<div id=""MimerexApprovalStepApproveByEmailButton"">)(.*?)(</div>)");
                    messageTemplate = rx.Replace(messageTemplate, @"$1<i>&lt;" + Resources.Localization.ResourceManager.GetString("DoNotChangeEmailButtonWillBeAddedAutomatically", ci) + @"&gt;</i>$3");
                }

                // Unlike the other markers, the whole article element, tags included, is replaced
                // by a span with a preview class. A state with no template of its own therefore
                // ends up as just this comment placeholder.
                if (messageTemplate.Contains("MimerexApprovalCommentForApproverContent")) {
                    Regex rx = new Regex(@"<article id=""MimerexApprovalCommentForApproverContent"">.*?</article>");
                    messageTemplate = rx.Replace(messageTemplate, @"<span class=""MimerexApprovalCommentForApproverPreview"">&lt;" + Resources.Localization.ResourceManager.GetString("CommentForApprover", ci) + @"&gt;</span>");
                }

                return messageTemplate;
            }
        }
    }
}

/*
 * Builds the HTML message an approver sees for an approval step, either as the message already
 * produced for one approval item or as a preview of a ticket state's template.
 * GetMessageForApprover loads the stored message for the current person, wraps it in HTML tags,
 * rewrites embedded content-id markers into Document/Get URLs and makes links open in a new
 * window. ShowMessageForApproverPreview calls GetMessageForApproverForState, which picks a
 * localized template, evaluates it against the ticket and swaps the parts filled in only at send
 * time for localized placeholder notices. Every path opens a ConnectionScope before touching the
 * database.
 */
using Mimerex.API.SD;
using Mimerex.Global;
using Mimerex.Hd;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Data.SqlClient;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// Access requires the SD module combination, and the base constructor binds the controller to
    /// the tickets site and the SD application.
    /// </summary>
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class ApprovalController : Infrastructure.Controller
    {
        public ApprovalController() : base(SiteIds.Tickets, AppIds.SD) { }

        public ActionResult GetMessageForApprover(int approvalItemId)
        {
            using (var connInfo = ConnectionScope.Get())
            {
                // The message is fetched for the signed-in person from PersonPrincipal; the two
                // false flags are passed through unchanged.
                var msg = Hd.Approval.GetActualMessageForApproverForApprovalStep(connInfo.LegacyConnection, connInfo.LegacyTransaction, approvalItemId, PersonPrincipal.CurrentPersonId, false, false);
                msg = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tAct.AddHtmlTags(msg);
                // Example: with ApplicationPath "/sd", the marker "[$cid:42$]" becomes
                // "/sd/Document/Get/42"; with ApplicationPath "/" no second slash is added. The $1
                // in the replacement is the captured digits.
                msg = Regex.Replace(msg, @"\[\$cid:([0-9]+)\$\]", this.Request.ApplicationPath + (this.Request.ApplicationPath.EndsWith("/") ? "" : "/") + "Document/Get/$1");
                return Content(msg.SetLinksTarget("_blank"));
            }
        }

        public ActionResult ShowMessageForApproverPreview(int ticketId, int stateId)
        {
            using (var connInfo = ConnectionScope.Get())
            {
                // Passing the current person makes the locale fallback in the query start from
                // that person's own locale.
                string msg = GetMessageForApproverForState(ticketId, stateId, PersonPrincipal.CurrentPersonId);

                msg = Regex.Replace(msg, @"\[\$cid:([0-9]+)\$\]", this.Request.ApplicationPath + (this.Request.ApplicationPath.EndsWith("/") ? "" : "/") + "Document/Get/$1");
                // When no template matches, the partial view receives an empty string rather than
                // null.
                return PartialView("_MessageForApproverPreview", msg);
            }
        }

        /// <summary>
        /// personId defaults to 0, and that value is joined against tPerson in the first branch of
        /// the query and also used to choose the evaluation language.
        /// </summary>
        public static string GetMessageForApproverForState(int ticketId, int stateId, int personId = 0)
        {
            // This is read before the scope opens and feeds only the last fallback branch of the
            // query.
            var defaultLocaleId = tLocale.GetDefaultDbLocaleId();

            using (var connInfo = ConnectionScope.Get())
            {
                // The union takes the approver's own locale first (Order 0), then the section's
                // default language (1), then the database default locale (2); top 1 by Order picks
                // the first that exists. If none match, the result is null and an empty message
                // is returned.
                var messageCombinations = connInfo.Connection.QueryFirstOrDefault<string>(@"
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
                ", new { ticketId, stateId, personId, defaultLocaleId }, connInfo.Transaction);
                if (messageCombinations == null)
                    return string.Empty;
                // Windows line breaks become <br> before evaluation, so a plain-text template
                // keeps its line structure once rendered as HTML.
                messageCombinations = messageCombinations.Replace("\r\n", "<br>");
                // The chosen language drives both the template evaluation and every resource
                // string inserted by the placeholder blocks below.
                var language = Hd.Db.GetPersonLanguageOrDefault(connInfo.LegacyConnection, connInfo.LegacyTransaction, personId);
                var message = MessageTemplate.EvaluateMessageForApprover(messageCombinations, ticketId, null, language, null);

                // Each block checks Contains before building a regex. Its replacement keeps the
                // opening and closing tags through $1 and $3 and swaps only the inner text for an
                // italic localized notice in escaped angle brackets. The lazy .*? stops at the
                // first closing tag, and because no Singleline option is set, the dot does not
                // match a newline, so inner content that spans lines is left unchanged.
                if (message.Contains("MimerexApprovalStepCurrentApprovers")) //design has the span for text and I can't change it to tag with content
                {
                    Regex regex1 = new Regex("(<span id=\"MimerexApprovalStepCurrentApprovers\">)(.*?)(</span>)");
                    message = regex1.Replace(message, "$1<i>&lt;" + Resources.Localization.ResourceManager.GetString("DoNotChangeWillBeAddedAutomatically", language) + "&gt;</i>$3");
                }
                if (message.Contains("MimerexApprovalStepExpirationTime"))
                {
                    Regex regex = new Regex("(<span id=\"MimerexApprovalStepExpirationTime\">)(.*?)(</span>)");
                    message = regex.Replace(message, "$1<i>&lt;" + Resources.Localization.ResourceManager.GetString("DoNotChangeWillBeAddedAutomatically", language) + "&gt;</i>$3");
                }
                // The approve buttons are divs rather than spans and use their own resource keys.
                if (message.Contains("MimerexApprovalStepApproveByFormButton"))
                {
                    Regex regex = new Regex("(<div id=\"MimerexApprovalStepApproveByFormButton\">)(.*?)(</div>)");
                    message = regex.Replace(message, "$1<i>&lt;" + Resources.Localization.ResourceManager.GetString("DoNotChangeFormButtonWillBeAddedAutomatically", language) + "&gt;</i>$3");
                }
                if (message.Contains("MimerexApprovalStepApproveByEmailButton"))
                {
                    Regex regex = new Regex("(<div id=\"MimerexApprovalStepApproveByEmailButton\">)(.*?)(</div>)");
                    message = regex.Replace(message, "$1<i>&lt;" + Resources.Localization.ResourceManager.GetString("DoNotChangeEmailButtonWillBeAddedAutomatically", language) + "&gt;</i>$3");
                }
                // Unlike the blocks above, this one replaces the whole article element, tags
                // included, with a span that carries a preview class.
                if (message.Contains("MimerexApprovalCommentForApproverContent"))
                {
                    Regex regex = new Regex("<article id=\"MimerexApprovalCommentForApproverContent\">.*?</article>");
                    message = regex.Replace(message, "<span class=\"MimerexApprovalCommentForApproverPreview\">&lt;" + Resources.Localization.ResourceManager.GetString("CommentForApprover", language) + "&gt;</span>");
                }

                return message;
            }
        }
    }
}

/*
 * Serves the person pages of the service desk web app: portraits, a presence snippet, and the
 * parts of the person detail page (the shell, the command bar, the header and the tab content). It
 * also stores a profile setting for asset display, resolves the account tied to a ticket, and
 * reports a person's unreported hours for one day. The header, commands and content actions each
 * rebuild PersonDetailsModel from id, ticketId and actId. Database reads go through a
 * ConnectionScope, whose connection and transaction are passed to each Dapper call.
 */
using Mimerex.API.Common;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Users;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using System.Web.UI;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {
        /// <summary>
        /// The browser caches the portrait for 14400 seconds (four hours) for each set of
        /// parameters. The read-only session state means the request does not take the session's
        /// write lock.
        /// </summary>
        [OutputCache(Duration = 14400, VaryByParam = "*", Location = OutputCacheLocation.Client)]
        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult Portrait(int? id, int? size)
        {
            // Without an id there is no person to look up. Size 256 gets the large silhouette, and
            // any other size, including null, gets the default one.
            if (!id.HasValue)
            {
                if (size == 256)
                    return new FilePathResult("~/Content/img/user-silhouette_256.png", "image/png");
                else
                    return new FilePathResult("~/Content/img/user-silhouette.png", "image/png");
            }
            using (ScopeInfo sc = ConnectionScope.Get())
            {
                // The Dapper.Contrib Get looks up the row by its key and returns null when no row
                // matches.
                tPerson person = sc.Connection.Get<tPerson>(id.Value, sc.Transaction);
                
                //set cache header
                Response.AddHeader("cache-control", "private, max-age=7200");

                // A missing person and a missing portrait both fall back to the same size-based
                // silhouette choice as above.
                if (person == null || person.PersonPortrait == null)
                {
                    if (size == 256)
                        return new FilePathResult("~/Content/img/user-silhouette_256.png", "image/png");
                    else
                        return new FilePathResult("~/Content/img/user-silhouette.png", "image/png");
                }
                else
                {
                    // The stored bytes are returned as they are, with the generic "image" content
                    // type. The size parameter is not applied here.
                    return new FileContentResult(person.PersonPortrait, "image");
                }
            }            
        }

        /// <summary>
        /// Any cache may share this result for 302 seconds, keyed only on azureObjectId.
        /// </summary>
        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        [OutputCache(Duration = 302, VaryByParam = "azureObjectId", Location = OutputCacheLocation.Any)]
        public ActionResult GetPresence(string azureObjectId)
        {
            IUserPresenceService userPresenceService = new UserPresenceService();
            UserPresence userPresence = userPresenceService.GetUserPresence(azureObjectId);
            return PartialView("~/Views/Shared/_Presence.cshtml", userPresence);
        }

        public ActionResult Detail(int? id, string tab, int? ticketId = null, int? actId = null, bool modal = false)
        {
            ViewBag.HelpUrl = ServiceDeskWebApp.Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/search/persons/person");

            // When no tab is given, users who are only tree users land on "asset" and everyone
            // else lands on "general".
            if (string.IsNullOrEmpty(tab))
                tab = PersonPrincipal.Current.IsOnlyTreeUser ? "asset" : "general";

            var model = new PersonDetailModel(id, tab, ticketId, actId);
            // A modal request wins over an ajax request, and an ajax request wins over a full
            // page.
            if (modal) return PartialView("~/Views/Shared/Detail/_DetailModal.cshtml", model); //show Detail in modal dialog
            if (IsAjaxRequest) return PartialView("~/Views/Shared/Detail/_Detail.cshtml", model);
            return View("~/Views/Shared/Detail/Index.cshtml", model);
        }

        [HttpGet]
        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailCommands(int id, string tab, int? ticketId = null, int? actId = null)
        {
            // This empty wrapper is what gets rendered when no commands apply.
            var commands = new CommandsWrapper();

            var detailModel = PersonDetailsModel.Get(id, ticketId, actId);
            var detailHeader = new PersonHeaderDetailModel();
            detailHeader.LoadHeader(detailModel, tab);
            // The tab is replaced with the header's ActiveTab, so the commands follow the tab that
            // LoadHeader settled on rather than the raw parameter.
            tab = detailHeader.ActiveTab;

            // Asset commands are added only on the asset tab and only when CurrentPersonId is
            // positive.
            if (tab == "asset" && PersonPrincipal.CurrentPersonId > 0)
            {
                commands = CommandsWrapper.SetCommands(CommandsForPage.MyAssetIndex, null, null);
            }

            return PartialView("~/Views/Shared/Commands/_Commands.cshtml", commands);
        }

        [HttpGet]
        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailHeader(int id, string tab, int? ticketId = null, int? actId = null)
        {
            var detailModel = PersonDetailsModel.Get(id, ticketId, actId);

            if (detailModel.PersonDetail == null)
                throw new CustomHttpException(HttpStatusCode.NotFound);

            // Access is refused only when both conditions hold: the person belongs to another
            // account and the current user is only a requester. Users with any other role pass
            // this check.
            if (PersonPrincipal.CurrentPerson.liAccountId != detailModel.PersonDetail.liAccountId && PersonPrincipal.CurrentPerson.IsOnlyRequester())
                throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDenied);

            if (string.IsNullOrEmpty(tab))
                tab = PersonPrincipal.Current.IsOnlyTreeUser ? "asset" : "general";

            var detailHeader = new PersonHeaderDetailModel();
            detailHeader.LoadHeader(detailModel, tab);
            return PartialView("~/Views/Shared/Detail/_DetailHeader.cshtml", detailHeader);
        }

        [HttpGet]
        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailContent(int id, string tab, int? ticketId = null, int? actId = null, bool modal = false)
        {
            var detailModel = PersonDetailsModel.Get(id, ticketId, actId);

            if (detailModel.PersonDetail == null)
                throw new CustomHttpException(HttpStatusCode.NotFound);

            // This is the same check as in GetDetailHeader, so fetching the content directly
            // cannot skip it.
            if (PersonPrincipal.CurrentPerson.liAccountId != detailModel.PersonDetail.liAccountId && PersonPrincipal.CurrentPerson.IsOnlyRequester())
                throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDenied);

            if (string.IsNullOrEmpty(tab))
                tab = PersonPrincipal.Current.IsOnlyTreeUser ? "asset" : "general";

            var detailContent = new PersonDetailContentModel();
            detailContent.LoadDetail(detailModel, tab, modal);
            // The view path comes from the tab model that LoadDetail built for the chosen tab.
            return PartialView(detailContent.TabDetail.Path, detailContent.TabDetail);
        }

        public ActionResult ChangeMyAssetDisplayMode (MyAssetDisplayModel.Type id)
        {
            // The enum value is stored as an int under this profile key for the current person.
            // The Json(1) reply is a fixed acknowledgement.
            ProfileValue.InsertOrUpdate(PersonPrincipal.CurrentPersonId, "Software\\ALC\\MIMEREX Asset Management\\WebApp\\ObjectsViewFormat", null, (int)id, false);
            return Json(1);
        }

        public ActionResult TicketRelatedAccountDetail(int id, string orgName)
        {
            tAccount model = null;
            using (ScopeInfo sc = ConnectionScope.Get())
            {
                // The ticket's account is resolved in order. If the ticket type of the ticket's
                // section has a RelatedAccountId column, the query uses that related account; in
                // that case the subquery yields the id or 0, so the fallback below is not reached.
                // Otherwise, if the ticket user is null, a guest or shared, the account is matched
                // by the company name on the ticket. For any other user, the user's own account is
                // used. A null result becomes 0.
                var sql = @" 
                    SELECT		ISNULL(ISNULL((SELECT TOP 1 ISNULL(A.iAccountId,0)
                        FROM tHdSection S 
                            INNER JOIN TicketTypeColumn TTC ON S.TicketTypeId = TTC.TicketTypeId 
                            INNER JOIN tColumn C ON C.iColumnId = TTC.ColumnId AND C.sColumn = 'RelatedAccountId' 
                            LEFT JOIN tAccount A ON A.iAccountId = H.RelatedAccountId 
                        WHERE  H.liHdTicketHdSectionId = S.iHdSectionId 
                        ORDER BY A.sAccount DESC	 
                        )
                    , CASE WHEN ((H.liHdTicketUserPersonId  IS NULL) OR 
                            EXISTS (SELECT * FROM tPerson P WHERE P.bPersonGuest = 1 AND P.iPersonId = H.liHdTicketUserPersonId) OR
                            EXISTS (SELECT * FROM tPerson P WHERE P.bPersonShared = 1 AND P.iPersonId = H.liHdTicketUserPersonId) )
                        THEN  (SELECT TOP 1 ISNULL(uA.iAccountId,0) FROM tAccount uA WHERE uA.sAccount = H.sHdTicketUserCompany) 
                    ELSE (SELECT TOP 1 ISNULL(A.iAccountId,0) FROM dbo.tPerson P LEFT JOIN tAccount A ON P.liAccountId = A.iAccountId WHERE P.iPersonId = H.liHdTicketUserPersonId) 
                    END
                    ),0)	
                    FROM dbo.tHdTicket H 
                    WHERE H.iHdTicketId = @iHdTicketId 
                    ";
                // When no ticket matches, no row comes back and FirstOrDefault gives 0.
                var accountId = sc.Connection.Query<int>(sql, new { iHdTicketId = id }, sc.Transaction).FirstOrDefault();
                // Users with any role in any section skip this check. Everyone else must belong to
                // the resolved account, so an account id of 0 is refused unless the user's own
                // liAccountId is also 0.
                if(!PersonPrincipal.Current.LocalIdentity.Details.HaveAnySectionAnyRole())
                    if (PersonPrincipal.CurrentPerson.liAccountId != accountId)
                        throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Resources.Localization.AccessDenied));
                model = tAccount.Get(accountId);
            }

            // When no account is found, a placeholder carrying orgName is used so the view still
            // has a name to show.
            if (model == null)
            {
                model = new tAccount();
                model.sAccount = orgName;
            }

            // A JSON reply is chosen when application/json appears as an exact entry in Accept,
            // and this is checked before the ajax case.
            if (Request.AcceptTypes != null && Request.AcceptTypes.Contains("application/json"))
            {
                return Json(model);
            }

            if (IsAjaxRequest)
            {
                return PartialView("_OrganizationDetailModal", model);
            }

            return View(model);             
        }

        [HttpPost]
        public ActionResult NonReportedTime(int id, DateTime? date, int? utcOffset, int? ignoreAct)
        {
            var person = tPerson.Get(id);
            if (person == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            DateTime dayBegin;
            // Without a date, the day starts at local midnight today, converted to UTC.
            if(!date.HasValue)
            {
                dayBegin = DateTime.Today.ToUniversalTime();
            }
            else
            {
                var timeZone = DbProperty.DefaultTimeZone;
                if(utcOffset != null)
                {
                    // The date's midnight is shifted by utcOffset minutes; for example, 60 gives a
                    // day that begins at 01:00 on that date.
                    dayBegin = date.Value.Date.AddMinutes(utcOffset.Value);
                }
                else
                {
                    // Without an offset, the date's midnight is read as time in
                    // DbProperty.DefaultTimeZone and converted to UTC.
                    dayBegin = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(date.Value.Date, timeZone, TimeZoneInfo.Utc.Id);
                }
            }
            // The window always spans exactly 24 hours from dayBegin.
            var dayEnd = dayBegin.AddDays(1);
            // When ignoreAct is null, 0 is passed instead.
            var nonReportedHours = tPerson.NonReportedTimeHours(person.iPersonId, ignoreAct ?? 0, dayBegin, dayEnd);

            // A negative result is reported as an empty string rather than as a formatted time.
            if (nonReportedHours < 0)
            {
                return Json(new { nonReportedTime = "" });
            }
            // For example, 1.5 hours becomes a TimeSpan of 1:30 before WorkTimeCostModel.Format
            // turns it into text.
            return Json(new { nonReportedTime = WorkTimeCostModel.Format(TimeSpan.FromHours(nonReportedHours)) });
        }
    }
}

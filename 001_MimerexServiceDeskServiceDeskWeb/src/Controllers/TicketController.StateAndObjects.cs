/*
 * Handles ticket-page actions in the ticket controller: moving a ticket to another state, linking
 * and unlinking objects, filling a new ticket from a template, and building HTML fragments for
 * signatures, state-change notification previews and a ticket summary table. The state change has
 * two steps. A GET builds the form model, and a POST loads, validates and executes it; temporary
 * data is kept across posts and cleared only after a successful execute. Several actions return
 * JSON or raw HTML strings for client scripts rather than full views. Reply-to-requester redirects
 * to the act controller with a chosen act to answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Mimerex.API.Common.Model;
using System.Text.RegularExpressions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.TicketList;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.PersonRelationSettings;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Area.Admin.Models.SystemSettings.Prompt;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using System.Web.SessionState;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Area.Admin.Models;
using System.Web.Optimization;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public partial class TicketController : Infrastructure.Controller
    {
		
		#region Ticket
		
        /// <summary>
        /// This is the POST side of the state-change form. The order matters: the model is loaded
        /// and its temp data restored before required columns are checked and custom column values
        /// are read. Execute runs only if ModelState is still valid after both.
        /// </summary>
        [HttpPost]
		public ActionResult ChangeTicketState(ChangeTicketStateModel model)
		{
		    // Both state-change actions set the same navigation and help link, so a form
		    // redisplayed after a failed post matches the one first shown by the GET.
		    ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
		    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/transit-to-state");

            try
            {
                model.LoadStuff();
                // Temp data is kept here so it survives another round trip if this post fails. It
                // is cleared only after Execute succeeds.
                model.GetAndKeepTempData(TempData);

                CheckRequiredColumns(model);

                // Custom column values are read from the posted form under the "customCols"
                // prefix. Any problems are recorded in ModelState, which skips Execute and falls
                // through to redisplaying the form.
                model.CustomCols.FetchValues(ControllerContext.HttpContext, "customCols", ModelState);

                if (ModelState.IsValid)
                {
                    model.Execute();
                    model.ClearTempData(TempData);

                    // There are three outcomes on success: a popup gets an empty popup view, a
                    // normal page post is redirected to the ticket detail, and an AJAX call gets
                    // an empty response.
                    if (model.Popup)
                    {
                        return View("PopupEmpty");
                    }

                    if (!IsAjaxRequest)
                    {
                        return RedirectToAction(nameof(Index), new { id = model.TicketId });
                    }

                    return new EmptyResult();
                }
			} catch (Models.Exceptions.RequiredFieldsException ex)
			{
				// Popups and full-page posts show the message inside the form. AJAX callers get
				// JSON that carries success true together with the error text, so the outcome is
				// told apart by the error property.
				if (model.Popup || !IsAjaxRequest)
				{
					ModelState.AddModelError(string.Empty, ex.MessageNoLink);
					return View(model);
				}

				return Json(new { success = true, error = ex.MessageNoLink });
			} catch (ValidationException ex)
			{
				if (model.Popup || !IsAjaxRequest)
				{
					ModelState.AddModelError(string.Empty, ex.Message);
					return View(model);
				}

				return Json(new { success = true, error = ex.Message });
			} catch (Mimerex.API.SD.Exceptions.ApprovalInProgressException ex)
			{
				ModelState.AddModelError(string.Empty, ex.Message);
			} catch (System.FormatException)
			{
			}

			// This is reached when ModelState was invalid, or after an approval-in-progress or
			// FormatException. A FormatException adds no message of its own.
			return View(model);
        }

        /// <summary>
        /// Builds a fresh model for the given ticket and target state. passToSolver is false when
        /// it is absent from the query string.
        /// </summary>
        [HttpGet]
        public ActionResult ChangeTicketState(int ticketId, int stateId, bool passToSolver = false)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/transit-to-state");

            var model = new ChangeTicketStateModel(ticketId, stateId);
            model.PassToSolver = passToSolver;

            return View(model);
        }

        public ActionResult AddObject(int? ticketId)
		{
            // ticketId may be null and is handed to the model unchanged.
            var model = new AddTicketObjectModel(ticketId);
		    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/add-object");

            return PartialView("_AddObject", model);
        }

        /// <summary>
        /// The anti-forgery token is required. ObjectId is nullable, so it is checked by hand: when
        /// it is missing, the localized fill-in message is attached to the "ObjectId" field.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult AddObject(AddTicketObjectModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/add-object");
            try
			{
                if (!model.ObjectId.HasValue)
                {
                    ModelState.AddModelError("ObjectId", Localization.FillInThisField);
                }

                if (ModelState.IsValid)
				{
                    model.Create();

                    // Success returns JSON 1. Validation failures re-render the partial with
                    // errors, so the dialog content can be replaced.
                    return Json(1);
				} else
				{
					return PartialView("_AddObject", model);
				}
			} catch (Exception ex)
			{
				// Any exception, from Create or elsewhere in the block, becomes a form-level error
				// in the re-rendered partial rather than an error status.
				ModelState.AddModelError("", ex.Message);
				return PartialView("_AddObject", model);
			}
		}

        /// <summary>
        /// ids is a string turned into an int list by GetIntListFromString. The removal runs as the
        /// current person. Success returns an empty body, and any exception becomes an HTTP 500
        /// carrying the exception message.
        /// </summary>
        public ActionResult RemoveObjects(int ticketId, string ids)
        {
            try
            {
                var idsIntList = ids.GetIntListFromString();
                Relation.RemoveWithObjectsByIds(ticketId, idsIntList, PersonPrincipal.CurrentPersonId, true);

                return new EmptyResult();
            }
            catch (Exception ex)
            {
                throw new HttpException(500, ex.Message);
            }
        }

        /// <summary>
        /// Returns the template's column map, plus one HTML entry for each attachment that
        /// CopyFromTemplate copies into the temporary upload identified by
        /// attachmentsUniqueUploadId. A malformed id makes the Guid constructor throw a
        /// FormatException.
        /// </summary>
        public JsonResult GetTicketTemplateColumns(int ticketTemplateId, string attachmentsUniqueUploadId)
        {
            var jss = new System.Web.Script.Serialization.JavaScriptSerializer();
            Dictionary<string, string> inColumns = tHdTicket.GetTicketTemplateColumnsMap(ticketTemplateId);

            foreach (var itemInDocuments in DocumentsStore.GetStore().CopyFromTemplate(new Guid(attachmentsUniqueUploadId), ticketTemplateId))
            {
                // Entries without a Url hold stored file content. Entries with a Url are link
                // attachments and take the else branch.
                if (string.IsNullOrEmpty(itemInDocuments.Value.Url))
                {
                    string lengthDoc;
                    // The size label uses -1 when there is no document content, which gives an
                    // empty label. Integer division truncates: 2500 bytes gives "(2 kB)" and
                    // 3,500,000 bytes gives "(3 MB)".
                    long lengthDocIn = itemInDocuments.Value.oDocument != null ? itemInDocuments.Value.oDocument.Length : -1;
                    if (lengthDocIn < 0)
                       lengthDoc = "";
                    else if (lengthDocIn < 1024)
                        lengthDoc = "(" + lengthDocIn.ToString() + " B)";
                    else if (lengthDocIn < 1048576)
                        lengthDoc = "(" + (lengthDocIn / 1024).ToString() + " kB)";
                    else
                        lengthDoc = "(" + (lengthDocIn / 1048576).ToString() + " MB)";

                    // The markup links to the temporary download and carries the removal URL in
                    // data-rmhref for removeTemp. Only the file name is HTML-encoded; the
                    // generated action URLs are inserted as they are.
                    var aText = "<span >" +
                            "<a tabindex=\"1\" class=\"download\" href=\"" +
                            Url.DefaultAction("Temporary", "Document", new { id = itemInDocuments.Key.ToString(), uniqueUploadId = attachmentsUniqueUploadId });
                    aText += "\">" + System.Net.WebUtility.HtmlEncode(itemInDocuments.Value.sDocument) + "</a>" + lengthDoc;
                    aText += "<a href=\"#\" tabindex=\"1\" class=\"delete\" data-rmhref=\"" +
                            Url.DefaultAction("RemoveTemporary", "Document", new { id = itemInDocuments.Key.ToString(), uniqueUploadId = attachmentsUniqueUploadId });
                    aText += "\" onclick=\"removeTemp(this); return false;\">" +
                          "<div class=\"icon-after-text ms-Icon ms-Icon--Cancel\"></div>" +
                          "</a>" +
                      "<br /></span>";
                    // The key is "$Attachment-File" plus the original id. Assigning by indexer
                    // overwrites a template column with the same key, and if two entries share an
                    // OriginalId only the last is kept.
                    inColumns["$Attachment-File" + itemInDocuments.Value.OriginalId.ToString()] = aText;
                }
                else //odkaz na atach
                {
                    // A link attachment's URL is encoded once and used both as the href and as the
                    // visible text, followed by the localized link label.
                    var encodedUrl = System.Net.WebUtility.HtmlEncode(itemInDocuments.Value.Url);
                    var aText = "<span>" + "<a tabindex=\"1\" class=\"download\" href=\"" + encodedUrl + "\">" + encodedUrl + "</a>" + Localization.LinkAttachment;
                    aText += "<a href=\"#\" tabindex=\"1\" class=\"delete\" data-rmhref=\"" +
                                    Url.DefaultAction("RemoveTemporary", "Document", new { id = itemInDocuments.Key.ToString(), uniqueUploadId = attachmentsUniqueUploadId });
                    aText += "\"onclick=\"removeTemp(this); return false; \">" +
                             "<div class=\"icon-after-text ms-Icon ms-Icon--Cancel\"></div>" +
                             "</a>" +
                              "<br /></span>";
                    inColumns["$Attachment-File" + itemInDocuments.Value.OriginalId.ToString()] = aText;
                }
            }

            // The map is first serialized to a JSON string and then passed to Json, so the client
            // receives a JSON string that itself contains JSON.
            return Json(jss.Serialize(inColumns), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds the current user's default email signature as HTML, to be appended to a
        /// description. The result is an empty string when there is no signature.
        /// </summary>
        public JsonResult GetTicketDescriptionWithSignature(string uniqueUploadId)
        {
            var signature = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml();
            var html = string.Empty;
            if (!string.IsNullOrEmpty(signature))
            {
                html = "<br /> <p />" + signature;
                var htmlNew = html;
                // An empty document list is passed in, and only the rewritten html output is kept.
                // Inline images are then placed into the temporary upload named by uniqueUploadId,
                // which must parse as a Guid.
                Models.Database.tAct.GetAttachmentsNotImagesWithCID(html, html, new List<Models.Database.tDocument>(), out htmlNew);
                html = htmlNew;
                html = AttachmentHelper.InsertIntextImageTemporaryToHtml(html, new Guid(uniqueUploadId));
            }

            // The HTML string is serialized twice, as in the template-columns action.
            var jss = new System.Web.Script.Serialization.JavaScriptSerializer();
            return Json(jss.Serialize(html), JsonRequestBehavior.AllowGet);
        }

        public ActionResult ShowTicketStateChangeNotificationPreview(int ticketId, int stateId)
        {
            // The placeholder span marks where the requester comment will appear. Its angle
            // brackets are written as entities so they show literally in the preview, and the text
            // is rendered in the current person's locale.
            var prompt = new HtmlTextModel("<span class=\"MimerexApprovalCommentForApproverPreview\">&lt;" + Localization.CommentForRequester.ToLower() + "&gt;</span>", null);
            var text = Mimerex.API.SD.Ticket.GetChangeStateTemplate(ticketId, stateId, PersonPrincipal.CurrentPerson.LocaleId(), true, prompt);
            // Each [$cid:N$] token becomes an app-relative document URL. An ApplicationPath of
            // "/sd" turns [$cid:42$] into "/sd/Document/Get/42", and a root path of "/" gives
            // "/Document/Get/42".
            text = Regex.Replace(text, @"\[\$cid:([0-9]+)\$\]", Request.ApplicationPath + (Request.ApplicationPath.EndsWith("/") ? "" : "/") + "Document/Get/$1");

            return PartialView("_StateChangeNotificationPreview", text);
        }

        public ActionResult ReplyToRequester(int ticketId, bool? popup)
        {
            int? actId;
            string sendTo = null;
            using (var ci = ConnectionScope.Get())
            {
                // Picks the newest act, by dAct, on the ticket that has a sender and involves
                // either requester address, as sender or within To or Cc. Acts of kind 9 are
                // excluded. To and Cc are matched by substring with LIKE.
                actId = ci.Connection.Query<int?>(
                    @"
			   select top 1 ta.iActId 
               from tHdTicket hdt
			     inner join tAct ta on ta.liActHdTicketId = hdt.iHdTicketId
               where hdt.iHdTicketId = @ticketId
			     and (ta.sActFrom is not null
			       or ta.sActFromEmail is not null)
                 and (ta.sActFromEmail = hdt.sHdTicketUserEmail 
                   or ta.sActTo like '%'+hdt.sHdTicketUserEmail+'%'
                   or ta.sActToEmail like '%'+hdt.sHdTicketUserEmail+'%' 
                   or ta.sActCc like '%'+hdt.sHdTicketUserEmail+'%'
                   or ta.sActFromEmail = hdt.UserEmail2
                   or ta.sActTo like '%'+hdt.UserEmail2+'%'
                   or ta.sActToEmail like '%'+hdt.UserEmail2+'%' 
                   or ta.sActCc like '%'+hdt.UserEmail2+'%')
                 and ta.liActKindId != 9
               order by ta.dAct desc",
                    new { ticketId = ticketId },
                    ci.Transaction, true
                )
                    .FirstOrDefault();
            }
            // When no act matches, the reply targets the ticket's starting act instead. sendTo is
            // filled as "Name <email>;" only in this branch, and only when the requester person
            // has an email.
            if (!actId.HasValue)
            {
                var act = Models.Database.tHdTicket.GetStartingAct(ticketId);
                actId = act.iActId;

               var person=Models.Database.tPerson.Get(tHdTicket.Get(ticketId).liHdTicketUserPersonId);
               if (!string.IsNullOrEmpty(person.sPersonEmail)) sendTo = string.Format("{0} <{1}>;", person.sPerson, person.sPersonEmail);
            }

            // Opens a new email act as reply-to-all on the chosen act. sendTo stays null when a
            // matching act was found.
            return RedirectToAction(nameof(Act.ActController.New), "Act",
                        new
                        {
                            actReferenceId = actId,
                            kind = tActKind.ActKind.Email,
                            actionInAct = "ReplyToAll",
                            popup = popup,
                            sendTo = sendTo
                        }
                    );
        }

		public JsonResult GetTicketSolverSituationForSection(int sectionId, int ticketId)
		{
			// Returns flags for the solver controls. They cover whether the current user has any
			// role in the section, whether the ticket has a solver and that solver's name (or a
			// localized "no solver" text), whether GetOnlySolverId is positive for the ticket in
			// that section, and whether exceptional solvers exist.
			bool groupSolver = PersonPrincipal.CurrentPerson.HaveSectionAnyRole(sectionId);
			var solverPerson = tHdTicket.Get(ticketId).SolverPerson;
			bool ticketSolverIsPresent = solverPerson != null;
			string ticketSolverPersonName = solverPerson?.sPerson ?? Localization.NoSolverCurrently;

			bool ticketSolverIsIn = API.SD.Section.GetOnlySolverId(ticketId, sectionId) > 0;

			bool someExceptionalSolverIsPresent = tHdSection.HasSomeExceptionalSolvers(sectionId, ticketId);

			return Json(new { showGroupSolver = groupSolver, ticketHasSolver = ticketSolverIsPresent, ticketSolverPersonName = ticketSolverPersonName, currentSolverIsInGroup = ticketSolverIsIn, someExceptionalSolverIsPresent = someExceptionalSolverIsPresent }, JsonRequestBehavior.AllowGet);
		}

        [HttpGet]
        [Custom.ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetTicketInfoTable(int id)
        {
            // Builds a standalone HTML page summarising the ticket, returned as raw content.
            var ticket = Models.TicketDetailsModel.Get(id);
            var body = "";
            var HTMLHeader = "";
            body += "<!DOCTYPE html>";
            body += "<html>";
            body += "<head>";
            body += "<style>";
            // The header CSS from DbProperty is tidied: "};." becomes "}." and CRLF pairs are
            // removed. Fixed rules for message paragraphs and Word-style classes are then
            // appended.
            HTMLHeader = DbProperty.HTMLHeader;
            HTMLHeader = HTMLHeader.Replace("};.", "}.");
            HTMLHeader = HTMLHeader.Replace("\r\n", "");
            HTMLHeader += ".msgbodyform p{margin: 0px; padding: 0px;}";
            HTMLHeader += "p.MsoNormal, li.MsoNormal, div.MsoNormal {margin:0cm; margin-bottom:.0001pt; font-size:11.0pt; font-family:'Calibri',sans-serif; mso-fareast-language:EN-US;}";
            HTMLHeader += "p.MsoListParagraph, li.MsoListParagraph, div.MsoListParagraph{mso-style-priority:34; margin-top:0cm; margin-right:0cm; margin-bottom:0cm; margin-left:36.0pt; margin-bottom:.0001pt; font-size:11.0pt; font-family:'Calibri',sans-serif; mso-fareast-language:EN-US;}";
            body += HTMLHeader;
            body += "</style>";
            body += "</head>";
            body += "<body>";
            var html = "";
            html += body;
            html += "<table class=\"ticket_table_body\">";
            html += "<tr><td colspan=\"2\" class=\"ticket_table_header\">";
            // The requester name, the optional account and the tag-plus-subject line are
            // HTML-encoded before insertion.
            html += "<span class=\"ticket_table_header_title_font\">" + System.Net.WebUtility.HtmlEncode(ticket.sHdTicketUser);
            if (!string.IsNullOrEmpty(ticket.sUserAccount))
            {
                html += ", " + System.Net.WebUtility.HtmlEncode(ticket.sUserAccount);
            }
            html += "</span>";
            html += "<br>";
            html += "<span class =\"ticket_table_header_name_font\">" + System.Net.WebUtility.HtmlEncode(ticket.sHdTicketMessageTag + " " + ticket.sHdTicket);
            html += "</span>";
            html += "</td></tr>";
            foreach (var item in TicketInfoTableRowModel.GetTicketInfoTableRows(ticket))
            {
                // Rows with empty values are skipped. Labels are inserted unencoded, while values
                // are encoded.
                if (!string.IsNullOrEmpty(item.Value))
                {
                    html += "<tr class=\"ticket_table_font\">";
                    html += "<td width=\"22%\" class=\"ticket_table_cell\">";
                    html += $"{item.Label}: ";
                    html += $"</td><td>{System.Net.WebUtility.HtmlEncode(item.Value)}</td>";
                    html += "</tr>";
                }
            }
            // The details link is absolute, built from WebAppUrl: ticket 57 gives
            // "{WebAppUrl}/Ticket/57". It opens in a new tab.
            var url = $"{DbProperty.WebAppUrl }/Ticket/{ id.ToString()}";
            html += $"<tr class=\"ticket_table_font\">";
            html += $"<td colspan=\"2\" align=\"right\">";
            html += $"<a class=\"url_style\" href=\"{url}\" " +
                $"target=\"_blank\">";
            html += $"{Localization.Details}";
            html += "</a>";
            html += "</td>";
            html += "</tr>";
            html += "</table>";
            html += "</body>";
            html += "</html>";

            return Content(html);
        }
        #endregion
    }
}

/*
 * Handles ticket actions for a web MVC controller. It moves a ticket to another state and replies
 * as a popup, a redirect or an empty AJAX body. It attaches objects to a ticket and detaches them,
 * copies a template's columns and attachments into the new-ticket form, prefills a description
 * with the user's email signature, previews the state-change notification, picks which email to
 * answer when replying to the requester, and reports a section's solver situation as JSON. The
 * actions do not call one another. State shared between requests lives in TempData, which is
 * cleared only after a state change succeeds, and in the temporary documents store, keyed by the
 * upload GUID.
 */
using Mimerex.API.Common.Model;
using Mimerex.API.SD;
using Mimerex.API.SD.Exceptions;
using Mimerex.API.SD.Model;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using DeviceDetectorNET;
using Microsoft.Graph;
using NPOI.HSSF.UserModel;
using Rebex.Net;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    public partial class TicketController : Infrastructure.Controller
    {
        /// <summary>
        /// Loads the model, restores TempData, checks required columns and reads custom column
        /// values into ModelState, then executes. ModelState.IsValid is checked only after every
        /// check has added its errors, so one redisplay shows all problems at once.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ChangeTicketState(ChangeTicketStateModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/transit-to-state");
            try
            {
                model.LoadStuff();
                model.GetAndKeepTempData(TempData);

                model.CheckRequiredColumns(ModelState);
                // Custom column values come from the raw HTTP request under the "customCols"
                // prefix, and any parse errors go into ModelState.
                model.CustomCols.FetchValues(this.ControllerContext.HttpContext, "customCols", this.ModelState);

                if (!ModelState.IsValid)
                {
                    return View(model);
                }
                model.Execute();
                // jak se to povede, mazu temp
                model.ClearTempData(TempData);
                if (model.Popup)
                {
                    return View("PopupEmpty");
                }
                // Only full-page requests get a redirect to the ticket Index. AJAX callers receive
                // an empty body and handle navigation themselves.
                if (!IsAjaxRequest)
                    return RedirectToAction(nameof(TicketController.Index), new { model.TicketId });
                return new EmptyResult();

            }
            catch (RequiredFieldsException ev)
            {
                // Popup, detail and full-page requests redisplay the form with per-field errors. A
                // plain AJAX caller gets JSON with exceptionError set and the message without a
                // link.
                if (model.Popup || model.IsDetail || !IsAjaxRequest)
                {
                    foreach (StateRequiredColumnModel f in ev.Fields)
                    {
                        // Each missing field gets the same error under two keys: a column named
                        // Priority gets "customCols.Priority" and "customCols.Priority.Value". The
                        // message then shows whichever key the view binds.
                        ModelState.AddModelError("customCols." + f.sColumn, string.Format(
                            Localization.FieldIsMandatory, f.LocalizedTitle));
                        ModelState.AddModelError("customCols." + f.sColumn + ".Value", string.Format(
                            Localization.FieldIsMandatory, f.LocalizedTitle));
                    }
                    return View(model);
                }
                else
                {
                    return Json(new
                    {
                        exceptionError = true,
                        message = ev.MessageNoLink
                    });
                }
            }
            catch (ValidationException e)
            {
                if (model.Popup || model.IsDetail || !IsAjaxRequest)
                {
                    ModelState.AddModelError(string.Empty, e.Message);
                    return View(model);
                }
                else
                {
                    return Json(new
                    {
                        exceptionError = true,
                        message = e.Message
                    });
                }
            }
            catch (ApprovalInProgressException e)
            {
                // Approval-in-progress errors always redisplay the view, AJAX or not.
                ModelState.AddModelError(string.Empty, e.Message);
                return View(model);
            }
            catch (System.FormatException)
            {
                // A FormatException redisplays the view without adding a message, so only errors
                // added by earlier steps appear.
                return View(model);
            }
        }

        /// <summary>
        /// Shows the state-change form for a ticket and target state. changeSolver defaults to
        /// false.
        /// </summary>
        [HttpGet]
        public ActionResult ChangeTicketState(int ticketId, int stateId, bool changeSolver = false)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/transit-to-state");
            var model = new ChangeTicketStateModel(ticketId, stateId);
            model.ChangeSolver = changeSolver;

            return View(model);
        }

        /// <summary>
        /// When dontShowWarning is set, the state change runs at once, without the required-column
        /// and custom-value steps of the POST ChangeTicketState, and 1 is returned. Otherwise the
        /// caller gets the rendered _TicketChangeState partial plus the ticket Index URL.
        /// </summary>
        [HttpPost]
        public ActionResult ChangeTicketStateWarning(int ticketId, int stateId, bool dontShowWarning)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            var model = new ChangeTicketStateModel(ticketId, stateId);
            if (dontShowWarning) {
                model.Execute();
                return Json(1);
            }
            return Json(new { msg = RenderPartialView("_TicketChangeState", model).ToString(), id = Url.DefaultAction("Index", "Ticket", new { id = ticketId })
            });
        }

        public ActionResult ReadAllEvents(int ticketId, int personId, int fullMode)
        {
            // fullMode is passed through unchanged, and whatever MarkAsReadAll returns is sent as
            // JSON.
            return Json(tHdTicket.MarkAsReadAll(ticketId, personId, fullMode));
        }

        public ActionResult AddObject(int? ticketId)
        {
            // ticketId may be null, and the model receives it as is.
            var model = new AddTicketObjectModel(ticketId);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/add-object");
            

            return PartialView("_AddObject", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult AddObject(AddTicketObjectModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/add-object");

            try
            {
                // ObjectId is checked by hand here. The error is added before IsValid is read, so
                // that check includes it.
                if (!model.ObjectId.HasValue)
                {
                    ModelState.AddModelError("ObjectId", Localization.FillInThisField);
                }

                if (ModelState.IsValid)
                {
                    model.Create();
                    // A bare 1 tells the client the object was added. Any other response is the
                    // partial with its errors.
                    return Json(1);
                }
                return PartialView("_AddObject", model);
            }
            catch (Exception ex)
            {
                // Any exception from Create is shown as a form-level error in the same partial.
                ModelState.AddModelError("", ex.Message);
                return PartialView("_AddObject", model);
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult RemoveObjects(int ticketId, string ids)
        {
            try
            {
                // ids is a string turned into integers by ToIntList. Any failure, including a
                // parse error, becomes an HTTP 500 carrying the exception message.
                var removeIds = ids.ToIntList();
                // The removal is recorded against the currently signed-in person.
                Relation.RemoveWithObjectsByIds(ticketId, removeIds, PersonPrincipal.CurrentPersonId);
                return new EmptyResult();
            }
            catch (Exception e)
            {
                throw new HttpException(500, e.Message);
            }
        }

        /// <summary>
        /// Zkopiruje vlastnosti a sloupce z vybrane sablony do sloupcu tiketu
        /// </summary>
        /// <param name="ticketTemplateId"></param>
        /// <param name="attachmentsUniqueUploadId"></param>
        /// <returns>Mapa ve formatu { nazev sloupce, znaky, ktere se maji nahradit }</returns>
        public JsonResult GetTicketTemplateColumns(int ticketTemplateId, string attachmentsUniqueUploadId)
        {
            // Attachment entries go into the same dictionary as the template's columns, under
            // "$Attachment-File" plus the template document's original id. The client gets column
            // values and attachment HTML in one map.
            var attachmentsMap = tHdTicket.GetTicketTemplateColumnsMap(ticketTemplateId);

            // Zkopirovani sablony do documents store
            Models.DocumentsStore.ITemporaryDocumentsStore dstore = Models.DocumentsStore.DocumentsStore.GetStore();
            // Each pair returned by CopyFromTemplate holds a temporary document key and its data.
            // A malformed attachmentsUniqueUploadId makes the Guid constructor throw a
            // FormatException.
            foreach (var templateDoc in dstore.CopyFromTemplate(new Guid(attachmentsUniqueUploadId), ticketTemplateId))
            {
                // An entry with no Url is a stored file. One with a Url is a link attachment,
                // handled in the else branch.
                if (String.IsNullOrEmpty(templateDoc.Value.Url))
                {
                    // A size of -1 marks a missing document body and produces empty size text.
                    long size = templateDoc.Value.oDocument != null ? templateDoc.Value.oDocument.Length : -1;
                    string sizeText;
                    // Integer division truncates: 1023 bytes gives "(1023 B)", 1500 gives "(1 kB)"
                    // and 3,000,000 gives "(2 MB)".
                    if (size < 0)
                        sizeText = "";
                    else if (size < 1024)
                        sizeText = "(" + size + " B)";
                    else if (size < 1024 * 1024)
                        sizeText = "(" + (size / 1024) + " kB)";
                    else
                        sizeText = "(" + (size / (1024 * 1024)) + " MB)";

                    // The download link points to Document/Temporary and the delete link to
                    // Document/RemoveTemporary, both addressed by temporary key and upload id. The
                    // file name is HTML-encoded. The link branch below passes the URL through
                    // LinkAttachmentHref and shows the localized link-attachment text instead of a
                    // size.
                    attachmentsMap["$Attachment-File" + templateDoc.Value.OriginalId] =
                        "<span >" +
                        "<a tabindex=\"1\" class=\"download\" href=\"" + Url.DefaultAction("Temporary", "Document", new
                        {
                            id = templateDoc.Key.ToString(),
                            uniqueId = attachmentsUniqueUploadId
                        }) + "\">" + HttpUtility.HtmlEncode(templateDoc.Value.sDocument) + "</a>" + sizeText +
                        @"<a href=""#"" tabindex=""1"" class=""delete"" data-rmhref=""" +
                        Url.DefaultAction("RemoveTemporary", "Document", new
                        {
                            id = templateDoc.Key.ToString(),
                            uniqueId = attachmentsUniqueUploadId
                        }) + @""" onclick=""removeTemp(this); return false;""><div class=""icon-after-text ms-Icon ms-Icon--Cancel""></div></a>" +
                        "<br />" +
                        "</span>";
                }
                else
                {
                    //link attachment
                    attachmentsMap["$Attachment-File" + templateDoc.Value.OriginalId] =
                        "<span>" +
                        "<a tabindex=\"1\" class=\"download\" href=\"" + HttpUtility.HtmlAttributeEncode(LinkAttachmentHref(templateDoc.Value.Url)) + "\">" + HttpUtility.HtmlEncode(templateDoc.Value.Url) + "</a>" +
                        Localization.LinkAttachment +
                        @"<a href=""#"" tabindex=""1"" class=""delete"" data-rmhref=""" +
                        Url.DefaultAction("RemoveTemporary", "Document", new
                        {
                            id = templateDoc.Key.ToString(),
                            uniqueId = attachmentsUniqueUploadId
                        }) + @"""onclick=""removeTemp(this); return false; ""><div class=""icon-after-text ms-Icon ms-Icon--Cancel""></div></a>" +
                        "<br />" +
                        "</span>";
                }
            }
            // The map is serialized to a string and then wrapped by Json again. The client
            // receives a JSON string that holds JSON and must parse it twice. GET requests are
            // allowed.
            JavaScriptSerializer ser = new JavaScriptSerializer();
            return Json(ser.Serialize(attachmentsMap), JsonRequestBehavior.AllowGet);
        }

        private static string LinkAttachmentHref(string url)
        {
            // Whitespace and control characters are dropped only for this check, so "java script:"
            // or " JavaScript:" is caught as "javascript:".
            var compact = new string(url.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
            // Matching ignores case. A javascript: or vbscript: URL becomes "#", and any other URL
            // comes back unchanged rather than in its compacted form.
            if (compact.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
                || compact.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase))
                return "#";
            return url;
        }

        public JsonResult GetTicketDescriptionWithSignature(string uniqueUploadId)
        {           
            // Returns the current user's default signature HTML. When it is empty, the action
            // returns an empty string.
            var signature = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml();  //Html
            string signatureInTicketDescription = String.Empty;

            if (!String.IsNullOrEmpty(signature))
            {
                // The break and empty paragraph set the signature apart from text the user types
                // above it.
                signatureInTicketDescription = "<br /> <p />" + signature;

                string outLinksHtml = signatureInTicketDescription;
                // The same HTML is passed as both inputs with an empty document list, and only the
                // rewritten HTML from the out parameter is kept.
                tAct.GetAttachmentsNotImagesWithCID(signatureInTicketDescription, signatureInTicketDescription, new List<tDocument>(), out outLinksHtml);
                signatureInTicketDescription = outLinksHtml;
                // In-text images are put into the temporary store of the given upload.
                // uniqueUploadId must be a valid GUID or the constructor throws.
                signatureInTicketDescription = AttachmentHelper.InsertIntextImageTemporaryToHtml(signatureInTicketDescription, new Guid(uniqueUploadId));
            }

            JavaScriptSerializer ser = new JavaScriptSerializer();
            // This is the same double serialization as in GetTicketTemplateColumns.
            return Json(ser.Serialize(signatureInTicketDescription), JsonRequestBehavior.AllowGet);
        }

        public ActionResult ShowTicketStateChangeNotificationPreview(int ticketId, int stateId)
        {           
            // The angle brackets are HTML-escaped, so the preview shows the lowercase placeholder
            // literally, wrapped in "<" and ">", where the real comment will go.
            var text = $"<span class=\"MimerexApprovalCommentForApproverPreview\">&lt;{Localization.CommentForRequester.ToLower()}&gt;</span>";
            var outText = new HtmlTextModel(text);          
            string notification = Ticket.GetChangeStateTemplate(ticketId, stateId, PersonPrincipal.CurrentPerson.LocaleId(), true, outText);

            // Nahrani spravnych URL adres na preview textu mailu
            notification = Regex.Replace(notification, @"\[\$cid:([0-9]+)\$\]",
                Request.ApplicationPath + (Request.ApplicationPath.EndsWith("/") ? "" : "/") + "Document/Get/$1");

            // The preview now has each [$cid:N$] reference replaced by an app-relative
            // "Document/Get/N". A slash is added only when ApplicationPath lacks one: "/sd" gives
            // "/sd/Document/Get/12" and "/" gives "/Document/Get/12".
            return PartialView("_StateChangeNotificationPreview", notification);
        }

        /// <summary>
        /// Picks which act the reply answers and which To address to prefill, then redirects to
        /// Act/New in ReplyToAll email mode.
        /// </summary>
        public ActionResult ReplyToRequester(int ticketId, bool? popup)
        {
            int? actId = null;
            string targetEmailReplyToAll = null;

            //poslednni prichozi email
            using (var scope = ConnectionScope.Get())
            {
                // Picks the newest act by dAct that has a sender and either comes from the
                // requester's main or second email or contains one of them, as a LIKE substring,
                // in To, ToEmail or Cc. One act kind is left out. In SQL, concatenating with a
                // null email gives null, so those conditions never match.
                actId = scope.Connection.Query<int?>(@"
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
               order by ta.dAct desc", new { ticketId }, scope.Transaction).FirstOrDefault();
            }

            if (actId == null) //pokud neni odpovedi truser v tiketu, tak jako prvni email bude ten co zalozil tiket
            {
                // Falls back to the ticket's starting act. The To address is prefilled only on
                // this path; when the query found an act, to stays null.
                var act = tHdTicket.GetStartingAct(ticketId);
                actId = act.iActId;

                var ticket = tHdTicket.Get(ticketId);
                var user = tPerson.Get(ticket.liHdTicketUserPersonId);
                //automaticky zadan email v sendTO, spolu se zadaným odesilatel
                if (!string.IsNullOrEmpty(user.sPersonEmail))
                {
                    // The address has the form "Name <email>;". The requester person's main email
                    // is preferred, then Email2. If both are empty, to stays null unless the next
                    // block sets it.
                    targetEmailReplyToAll = $"{user.sPerson} <{user.sPersonEmail}>;";
                }
                else if (!string.IsNullOrEmpty(user.Email2))
                {
                    targetEmailReplyToAll = $"{user.sPerson} <{user.Email2}>;";
                }

                // When someone other than the requester person created the starting act, the email
                // stored on the ticket wins, then the creator's email. If both are empty, the
                // earlier value stays.
                if (act.CreatedByPersonId != null && act.CreatedByPersonId != user.iPersonId)
                {
                    var personCreatedBy = tPerson.Get(act.CreatedByPersonId.Value);
                    
                    if (!string.IsNullOrEmpty(ticket.sHdTicketUserEmail))
                    {
                        targetEmailReplyToAll = $"{ticket.sHdTicketUser} <{ticket.sHdTicketUserEmail}>;";
                    }
                    else if (!string.IsNullOrEmpty(personCreatedBy.sPersonEmail))
                    {
                        targetEmailReplyToAll = $"{personCreatedBy.sPerson} <{personCreatedBy.sPersonEmail}>;";
                    }
                }


            }

            return RedirectToAction("New", "Act", new { actId, type = tActKind.ActKind.Email, mode = "ReplyToAll", popup, to = targetEmailReplyToAll, isReplyToRequester = true });
        }

        public JsonResult GetTicketSolverSituationForSection(int sectionId, int ticketId, int groupId)
        {
            // noSolver holds the ticket's solver person. When it is null, the name falls back to
            // the localized no-solver text.
            var ticket = tHdTicket.Get(ticketId);
            var person = PersonPrincipal.CurrentPerson;
            var theyAreAnySolver = person.HaveSectionAnyRole(sectionId);
            var noSolver = ticket.SolverPerson;
            var theyHaveSolver = noSolver != null;
            var theyHaveSolverName = noSolver?.sPerson ?? Localization.NoSolverCurrently;
            // theyHaveOnlySolver is true only when GetOnlySolverId returns a positive id.
            bool theyHaveOnlySolver = Section.GetOnlySolverId(ticketId, sectionId) > 0;
            var sectionHaveExceptionalSolvers = tHdSection.HasSomeExceptionalSolvers(sectionId, ticketId);
            var theyAreGoodSolverInThisGroup = true;
            // A groupId of 0 skips the group check and leaves the flag true. Otherwise the solver
            // groups for this section and the ticket's requester must include groupId, and null
            // entries are skipped.
            if (groupId != 0)
            {
                theyAreGoodSolverInThisGroup = tRole.GetSolverGroups(sectionId, ticket.RequesterPerson.iPersonId).Any(o => o != null && o.Id == groupId);
            }

            return Json(new
            {
                theyAreAnySolver,
                theyHaveSolver,
                theyHaveSolverName,
                theyHaveOnlySolver,
                sectionHaveExceptionalSolvers,
                theyAreGoodSolverInThisGroup
            }, JsonRequestBehavior.AllowGet);
        }
    }
}

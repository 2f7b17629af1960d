/*
 * Serves the service section screens and their JSON lookups. The two suggest actions branch on the
 * request type: "suggestion" searches by the typed query, "value" turns a delimited list of ids
 * back into display items, and any other type is answered with 400. The small JSON and view
 * actions load a section or check the current person's roles. The POST Edit action works in a
 * fixed order: it validates, clears the fields that do not apply to a shortcut or regular section,
 * converts the tile color, saves through tHdSection.CreateOrUpdate, then stores notifications and
 * redirects.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using PortalLibs.Web.Url;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.RemoteApi;
using DatabaseModel = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public partial class SectionController : Infrastructure.Controller
    {
        /// <summary>
        /// Returns solver suggestions for a set of tickets in a section, either as search results
        /// or as items resolved from previously chosen person ids.
        /// </summary>
        public JsonResult SuggestSectionSolversForTickets(SuggestQueryModel model, int sectionId, string ticketIds, int solverGroupId = 0)
        {
            if (model.Type == "suggestion")
            {
                // A missing query becomes an empty string, so the search calls below and the
                // emptiness test always receive a string.
                model.Query = model.Query ?? string.Empty;
        
                IEnumerable<object> suggestion = null;
                IEnumerable<object> exceptionalSuggestion = null;

                // A solver group with no typed query lists that group's members unfiltered.
                // Otherwise section solvers and exceptional solvers are searched separately, and
                // in the group branch exceptionalSuggestion stays null when passed on.
                if (solverGroupId == 0 || !string.IsNullOrEmpty(model.Query))
                {
                    suggestion = tPerson.SuggestSectionSolversForTickets(ticketIds, sectionId, model.Query);
                    exceptionalSuggestion = tPerson.SuggestSectionExceptionalSolversForTickets(ticketIds, sectionId, model.Query);
                }
                else
                {
                    suggestion = tPerson.SuggestRoleMembers(solverGroupId, "");
                }

                List<SuggestPersonModel> suggestionList = SuggestPersonModel.GetSuggestions(suggestion, exceptionalSuggestion);
                return Json(suggestionList);
            }

            if (model.Type == "value")
            {
                List<SuggestPersonModel> suggestionList = new List<SuggestPersonModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Query holds person ids split on the first Delimiter character, e.g. "12,34"
                    // with "," gives SuggestOne(12) and SuggestOne(34). A non-numeric part makes
                    // int.Parse throw, and ids with no match are skipped.
                    foreach (string iPersonId in model.Query.Split(model.Delimiter[0]))
                    {
                        var item = tPerson.SuggestOne(int.Parse(iPersonId));
                        if (item != null)
                            suggestionList.Add(SuggestPersonModel.GetSuggestion(item));
                    }
                }

                return Json(suggestionList);
            }

            // Any type other than "suggestion" or "value" ends as a 400 response naming the type.
            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized request type {0}", model.Type));
        }

        public JsonResult SuggestSectionForTicketTemplate(SuggestQueryModel model)
        { 
            if (model.Type == "suggestion")
            {
                List<Models.Database.SuggestSectionModel> suggestionList = new List<Models.Database.SuggestSectionModel>();

                // The search is scoped to the current person's id from the principal's local
                // identity.
                var iSections = tHdSection.SuggestForTicketTemplate(model.Query, PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
                // Runs a callback over each section that turns a non-empty new-ticket URL into an
                // application-resolved path with Url.Content; empty URLs are left as they are.
                iSections.Map(section =>
                {
                    if (!string.IsNullOrEmpty(section.sHdSectionNewHdTicketUrl))
                        section.sHdSectionNewHdTicketUrl = Url.Content(section.sHdSectionNewHdTicketUrl);

                    return true;
                });

                foreach (var section in iSections)
                {
                    suggestionList.Add(section.GetSuggestModel(Url, fillTicketLink: true));
                }

                return Json(suggestionList);
            }

            if (model.Type == "value")
            {
                List<Models.Database.SuggestSectionModel> suggestionList = new List<Models.Database.SuggestSectionModel>();

                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Section ids come split on the first Delimiter character, and a non-numeric
                    // part makes int.Parse throw.
                    string[] iSections = model.Query.Split(model.Delimiter[0]);

                    // Every Get in the loop runs inside one connection scope, which is disposed
                    // when the loop ends; ids with no section are skipped.
                    using (ConnectionScope.Get())
                    {
                        foreach (string iSection in iSections)
                        {
                            var item = tHdSection.Get(int.Parse(iSection), false);
                            if (item == null) continue;

                            if (!string.IsNullOrEmpty(item.sHdSectionNewHdTicketUrl))
                                item.sHdSectionNewHdTicketUrl = Url.Content(item.sHdSectionNewHdTicketUrl);

                            suggestionList.Add(item.GetSuggestModel(Url, fillTicketLink: true));
                        }
                    }
                }

                return Json(suggestionList);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized request type {0}", model.Type));
        }

        public JsonResult GetNewTicketTypeColumns(int id)
        {
            // An unknown section id gives 404; the columns are returned as JSON and may be fetched
            // with GET.
            var item = tHdSection.Get(id, false);
            if (item == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            var columns = item.GetNewTicketTypeColumns();
            return Json(columns, JsonRequestBehavior.AllowGet);
        }

        public JsonResult GetRightsForTickets(int sectionId)
        {
            // Success is true when the current person holds any role in the given section.
            bool val = PersonPrincipal.CurrentPerson.HaveSectionAnyRole(sectionId);

            return Json(new { Success = val }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult Index(int id, bool showAsRequester = false)
        {
            // A request not made by script gets 404, so this partial view is served only to AJAX
            // callers.
            if (!IsAjaxRequest)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            DatabaseModel.tHdSection item = tHdSection.GetLocalizedSection(id);
            if (item == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            return PartialView("DisplayTemplates/Section", item);
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult SectionDetail(int id)
        {
            // The helper passes the section's removed, shortcut-target, home-page and folder state
            // to the command bar.
            var details = SectionDetailsModel.Get(id);

            var helper = new SectionsHelper
            {
                SectionRemoved = details.dHdSectionRemoved.HasValue,
                SelectedSectionId = id,
                TargetSectionId = details.TargetHdSectionId,
                HomePage = details.HomePage,
                Folder = details.bHdSectionFolder
            };

            // Commands for the detail page are chosen from this helper; the help link points to
            // the section detail topic.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SectionDetail, helper, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail");

            return View("~/Views/Section/Detail.cshtml", details);
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult Edit(int id)
        {
            // The edit form gets only the submit/OK command set.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk, null, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/edit");
            return View(SectionEditModel.Get(id));
        }

        [HttpPost, ValidateAntiForgeryToken]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult Edit(SectionEditModel model)
        {
            // An id of 0 marks a new section; this flag later picks the popup type and resets the
            // default ticket template.
            bool isNew = model.iHdSectionId == 0;
            // Holds the posted custom columns so the FormatException handler below can put them
            // back on the model.
            CustomColumns oldValues = model.CustomCols;

            // If the shortcut option is off, a posted target id is dropped, so the full validation
            // branch runs.
            if (!model.UseTargetSection)
                model.TargetHdSectionId = null;


            // Without a target the section is a regular one and gets full validation; the else
            // branch handles shortcuts.
            if (!model.TargetHdSectionId.HasValue)
            {
                #region Validation
                int maxLength = 255;
                if (string.IsNullOrEmpty(model.sHdSectionShort))
                {
                    ModelState.AddModelError("sHdSectionShort", Localization.FillInThisField);
                }
                else if (model.sHdSectionShort.Length > maxLength)
                {
                    ModelState.AddModelError("sHdSectionShort", string.Format(Localization.StringMaxLength, string.Empty, maxLength));
                }
                if (string.IsNullOrEmpty(model.sHdSectionEmail))
                {
                    ModelState.AddModelError("sHdSectionEmail", Localization.FillInThisField);
                }
                if (string.IsNullOrEmpty(model.sHdSectionMessageTagPrefix))
                {
                    ModelState.AddModelError("sHdSectionMessageTagPrefix", Localization.FillInThisField);
                }
                else if (!model.ValidatePrefixSuffix(model.sHdSectionMessageTagPrefix))
                {
                    ModelState.AddModelError("sHdSectionMessageTagPrefix", Localization.PrefixSuffixAllowedChars);
                }
                if (string.IsNullOrEmpty(model.sHdSectionMessageTagSuffix))
                {
                    ModelState.AddModelError("sHdSectionMessageTagSuffix", Localization.FillInThisField);
                }
                else if (!model.ValidatePrefixSuffix(model.sHdSectionMessageTagSuffix))
                {
                    ModelState.AddModelError("sHdSectionMessageTagSuffix", Localization.PrefixSuffixAllowedChars);
                }

                if (model.CreateNewFollowingRequest && !model.CreateNewFollowingRequestToSection.HasValue)
                {
                    ModelState.AddModelError("CreateNewFollowingRequestToSection", Localization.FillInThisField);
                }

                // In this branch TargetHdSectionId never has a value, so a ticked shortcut
                // checkbox always adds this error.
                if (model.SectionShortcutCheckbox && !model.TargetHdSectionId.HasValue)
                    ModelState.AddModelError("TargetHdSectionId", Localization.FillInThisField);

                // Order must lie between 0 and 999999 inclusive.
                double numMin = 0;
                double numMax = 999999;
                if (model.nHdSectionOrder < numMin || model.nHdSectionOrder > numMax)
                {
                    ModelState.AddModelError("nHdSectionOrder", string.Format(Localization.InsertNumberBetween, numMin, numMax));
                }

                model.CustomCols.ValidateValues(ControllerContext.HttpContext, nameof(SectionEditModel.CustomCols));

                if (!string.IsNullOrEmpty(model.CustomCols.InvalidFormat))
                {
                    // InvalidFormat is read as semicolon-separated pairs, and only the first item
                    // of each pair is used as a field key. "A;x;B_Suggest;y" gives keys A and B,
                    // because the last 8 characters, the length of "_Suggest", are cut off.
                    var parts = model.CustomCols.InvalidFormat.Split(';');
                    for (int i = 0; i < (parts.Length - 1); i += 2)
                    {
                        string key = parts[i];
                        if (parts[i].Contains("_Suggest"))
                            key = parts[i].Substring(0, parts[i].Length - 8);
                        
                        ModelState.AddModelError(key, Localization.InvalidValue);
                    }
                    ModelState.AddModelError("", Localization.InvalidFormat);
                }

                // The form comes back before any fields are cleared, so the user's input is shown
                // unchanged.
                if (!ModelState.IsValid)
                    return EditView(model, isNew);

                // Exchange mode clears the IMAP settings. Username/password auth drops the client
                // secret, while OAuth drops the mailbox password and copies EwsLogin into the
                // mailbox login.
                if (model.UseExchangeServer)
                {
                    model.sHdSectionImapServer = null;
                    model.ImapPort = null;
                    model.bHdSectionImapSsl = false;

                    if (model.EwsAuthType == SectionEditModel.EwsAuthenticationType.UsernameAndPassword)
                    {
                        model.EwsClientSecret = null;
                    }
                    else if (model.EwsAuthType == SectionEditModel.EwsAuthenticationType.OAuth)
                    {
                        model.sHdSectionMailboxPassword = null;
                        model.sHdSectionMailboxLogin = model.EwsLogin;
                    }
                }
                else
                {
                    // IMAP mode turns off the Exchange-only read options and clears the folder and
                    // server name.
                    model.bHdSectionMessageReadOnlyUnread = false;
                    model.bHdSectionMessageMarkRead = false;
                    model.UseMessageFolder = false;
                    model.sHdSectionMessageFolder = null;
                    model.EwsServerName = null;                   
                }

                // The folder name is kept only when folder use is on; in IMAP mode it is always
                // cleared.
                if (!model.UseMessageFolder)
                {
                    model.sHdSectionMessageFolder = null;
                }
            }
            else
            {
                // A shortcut requires only a name, and only a null name fails here.
                if (model.sHdSectionShort == null)
                {
                    ModelState.AddModelError("sHdSectionShort", Localization.FillInThisField);
                    return EditView(model, isNew);
                }

                // A shortcut keeps no mail, ticket, feedback or language settings. It is forced to
                // folder type, ticket type 1, solver-license use off, user-manager ticket reading
                // on, and visible in the service catalog.
                model.sHdSectionEmail = null;
                model.sHdSectionMessageTagPrefix = null;
                model.sHdSectionMessageTagSuffix = null;
                model.bHdSectionDefault = false;
                model.sHdSectionPhone = null;
                model.sHdSectionImapServer = null;
                model.sHdSectionUserShowFields = null;
                model.nHdSectionUserReopenDays = null;
                model.bHdSectionMessageRemove = false;
                model.sHdSectionMailboxLogin = null;
                model.sHdSectionMailboxPassword = null;
                model.bHdSectionHdTicketUserRead = false;
                model.UserManagerCanReadTickets = true;
                model.bHdSectionFolder = true;
                model.sHdSectionNewHdTicketUrl = null;
                model.sHdSectionHdTicketCustomWorkflowUrl = null;
                model.sHdSectionHdTicketCustomWorkflowUrl = null;
                model.bHdSectionMessageReadOnlyUnread = false;
                model.bHdSectionMessageMarkRead = false;
                model.sHdSectionMessageFolder = null;
                model.bHdSectionImapSsl = false;
                model.TicketTypeId = 1;
                model.ImapPort = null;
                model.UseFeedback = false;
                model.CustomFeedbackUrl = null;
                model.AllowSkipCustomForm = false;
                model.DefaultLanguageId = null;
                model.DefaultLanguageId = null;
                model.CreateNewFollowingRequest = false;
                model.CreateNewFollowingRequestToSection = null;
                model.ShowInServiceCatalog = true;
                model.ForceUseSolverLicense = false;
            }
            #endregion

            // The HTML color is stored as an integer in BGR byte order. "#112233" gives R=0x11,
            // G=0x22, B=0x33, so the string "332211" parses to 3351057.
            Color c = ColorTranslator.FromHtml(model.TileColorHex);
            var colorStr = c.B.ToString("X2") + c.G.ToString("X2") + c.R.ToString("X2");
            model.TileColor = int.Parse(colorStr, NumberStyles.HexNumber);

            try
            {
                if (!model.TargetHdSectionId.HasValue)
                {
                    // Custom column values are read from the request only for regular sections,
                    // and may add ModelState errors. A new regular section starts with no default
                    // ticket template.
                    model.CustomCols.FetchValues(ControllerContext.HttpContext, nameof(SectionEditModel.CustomCols), ModelState);
                    if (isNew)
                        model.DefaultTicketTemplateId = null;
                }

                tHdSection.CreateOrUpdate(model);
            }
            catch (FormatException ex)
            {
                // A custom-column failure restores the posted columns, any other FormatException
                // becomes a model-level error, and both re-show the form.
                if (ex.Message.Equals(CustomColumns.ModelErrorException))
                {
                    model.CustomCols = oldValues;
                }
                else
                {
                    ModelState.AddModelError(string.Empty, ex);
                }
                return EditView(model, isNew);
            }
            catch (ValidationException ex)
            {
                // A validation failure from the save is attached to the field it names.
                ModelState.AddModelError(ex.Field, ex.Message);
                return EditView(model, isNew);
            }

            // After a successful save each NotificationKind is stored, with CustomNotifications
            // indexed by the enum's integer value, so the list needs an entry at every such value.
            foreach (NotificationKind val in Enum.GetValues(typeof(NotificationKind)))
            {
                EditNotificationModel.Update(model.iHdSectionId, val.ToString(), model.CustomNotifications[(int)val]);
            }

            // Popup edits go to PopupEmpty, passing the id as both id and sectionId and the type
            // "createSection" only for new sections. Other edits go to the section detail page,
            // and both use model.iHdSectionId as it stands after the save.
            if (model.Popup)
            {
                return RedirectToAction("Index", "PopupEmpty",
                    new
                    {
                        id = model.iHdSectionId,
                        sectionId = model.iHdSectionId,
                        popupType = isNew ? "createSection" : null,
                        targetHdSectionId = model.TargetHdSectionId
                    });
            }

            return RedirectToAction("SectionDetail", "Section", new { id = model.iHdSectionId });
        }
    }
}

/*
 * Handles the admin form for creating and editing a service-desk section, and the small JSON
 * lookups the section screens use. Edit validates the posted model along one of two paths: a
 * standalone section with its own mail, tag and ticket-type settings, or a section pointing at a
 * target section, whose own settings are blanked. It then converts the tile colour to the stored
 * integer, saves through tHdSection.CreateOrUpdate and updates per-notification settings. Any
 * validation or save failure goes back through EditView. Create prefills the same form, copying
 * from the parent section when one is given and converting the stored colour back to HTML form.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD;
using Mimerex.API.SD.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public partial class SectionController : Infrastructure.Controller
    {
        [HttpPost, ValidateAntiForgeryToken]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult Edit(SectionEditModel model)
        {
            // An id of 0 marks a new section; for an existing one the custom-column set is flagged
            // as not new before validation runs.
            bool createSection = model.iHdSectionId == 0;
            if (!createSection)
                model.CustomCols.New = false;

            // Tahle promena je nutna kvuli tomu zda validaci na custom sloupce provadima opacne, coz je potreba
            CustomColumns ccBackup = model.CustomCols;

            // Clearing the target here when the option is off means the HasValue checks below
            // alone decide which branch and save path apply.
            if (!model.UseTargetSection)
                model.TargetHdSectionId = null;

            // Standalone section: every required field is checked and each error is added to
            // ModelState, so the user sees all errors at once rather than only the first.
            if (!model.TargetHdSectionId.HasValue)
            {
                // The short name must be non-empty and at most 255 characters; 256 characters
                // fails with the max-length message.
                int sectionShortLimit = 255;

                if (string.IsNullOrEmpty(model.sHdSectionShort))
                    ModelState.AddModelError("sHdSectionShort", Resources.Localization.FillInThisField);
                else if (model.sHdSectionShort.Length > sectionShortLimit)
                    ModelState.AddModelError("sHdSectionShort", string.Format(Resources.Localization.StringMaxLength, string.Empty, sectionShortLimit));

                if (string.IsNullOrEmpty(model.sHdSectionEmail))
                    ModelState.AddModelError("sHdSectionEmail", Resources.Localization.FillInThisField);

                if (model.TicketTypeId == 0)
                    ModelState.AddModelError("TicketTypeId", Resources.Localization.FillInThisField);

                // Prefix and suffix are each checked for emptiness first, and only non-empty
                // values go to ValidatePrefixSuffix for allowed characters.
                if (string.IsNullOrEmpty(model.sHdSectionMessageTagPrefix))
                    ModelState.AddModelError("sHdSectionMessageTagPrefix", Resources.Localization.FillInThisField);
                else
                if (!model.ValidatePrefixSuffix(model.sHdSectionMessageTagPrefix))
                    ModelState.AddModelError("sHdSectionMessageTagPrefix", Resources.Localization.PrefixSuffixAllowedChars);

                if (string.IsNullOrEmpty(model.sHdSectionMessageTagSuffix))
                    ModelState.AddModelError("sHdSectionMessageTagSuffix", Resources.Localization.FillInThisField);
                else
                if (!model.ValidatePrefixSuffix(model.sHdSectionMessageTagSuffix))
                    ModelState.AddModelError("sHdSectionMessageTagSuffix", Resources.Localization.PrefixSuffixAllowedChars);

                // A following request must name the section it is created in.
                if (model.CreateNewFollowingRequest && !model.CreateNewFollowingRequestToSection.HasValue)
                    ModelState.AddModelError("CreateNewFollowingRequestToSection", Resources.Localization.FillInThisField);

                if (model.SectionShortcutCheckbox && !model.TargetHdSectionId.HasValue)
                    ModelState.AddModelError("TargetHdSectionId", Resources.Localization.FillInThisField);

                // Order is accepted inclusively: 0 and 999999 pass, -1 and 1000000 fail.
                double min = 0;
                double max = 999999;
                if (model.nHdSectionOrder < min || model.nHdSectionOrder > max)
                    ModelState.AddModelError("nHdSectionOrder", string.Format(Resources.Localization.InsertNumberBetween, min, max));


                // ValidateValues reports bad custom-column input through InvalidFormat as a
                // semicolon-separated list read in pairs.
                model.CustomCols.ValidateValues(ControllerContext.HttpContext, "CustomCols");
                if (!string.IsNullOrEmpty(model.CustomCols.InvalidFormat))
                {
                    string[] jjj = model.CustomCols.InvalidFormat.Split(';');
                    // Only even entries are field names; stepping by 2 up to Length - 1 ignores a
                    // trailing unpaired entry. For "CustomCols_X_Suggest;abc;" the split gives
                    // three items, so only index 0 is read.
                    for (int it = 0; it < jjj.Length - 1; it += 2)
                    {
                        string NameOfModelField = jjj[it];
                        // A name containing "_Suggest" loses its last eight characters (the length
                        // of "_Suggest"), so "CustomCols_X_Suggest" becomes "CustomCols_X" and the
                        // error attaches to the real field.
                        if (jjj[it].Contains("_Suggest"))
                            NameOfModelField = jjj[it].Substring(0, jjj[it].Length - 8);

                        ModelState.AddModelError(NameOfModelField, Resources.Localization.InvalidValue);
                    }
                    // A model-level error is added too, so the summary shows a format problem even
                    // if the field errors are not displayed.
                    ModelState.AddModelError("", Resources.Localization.InvalidFormat);
                }

                // Returns before any settings are cleared, so the re-shown form keeps what the
                // user entered.
                if (!ModelState.IsValid)
                    return EditView(model, createSection);

                // Exchange and IMAP settings are exclusive: choosing Exchange wipes the IMAP
                // server, port and SSL flag, and choosing IMAP wipes the Exchange-only options.
                if (model.UseExchangeServer)
                {
                    model.sHdSectionImapServer = null;
                    model.ImapPort = null;
                    model.bHdSectionImapSsl = false;

                    // Basic authentication needs no client secret; OAuth2 needs no mailbox
                    // password and takes the mailbox login from the EWS login field.
                    if (model.EwsAuthType == SectionEditModel.EwsAuthenticationType.Basic)
                    {
                        model.EwsClientSecret = null;
                    }
                    else if (model.EwsAuthType == SectionEditModel.EwsAuthenticationType.Oauth2)
                    {
                        model.sHdSectionMailboxPassword = null;
                        model.sHdSectionMailboxLogin = model.EwsLogin;
                    }
                }
                else
                {
                    model.bHdSectionMessageReadOnlyUnread = false;
                    model.bHdSectionMessageMarkRead = false;

                    model.UseMessageFolder = false;
                    model.sHdSectionMessageFolder = null;

                    model.EwsServerName = null;
                }

                // The folder name is kept only while the folder option is on.
                if (!model.UseMessageFolder)
                    model.sHdSectionMessageFolder = null;
            }
            else
            {
                // With a target section only the short name is required; the error returns
                // straight away.
                if (model.sHdSectionShort == null)
                {
                    ModelState.AddModelError("sHdSectionShort", Resources.Localization.FillInThisField);
                    return EditView(model, createSection);
                }

                // Fields the section does not use are reset to fixed values before saving: texts
                // and numbers to null, flags to false, and a few flags plus the ticket type to set
                // defaults.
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
                model.sHdSectionQueueNewHdTicketUrl = null;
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

            // The HTML colour is stored with its bytes in blue, green, red order: "#FF8000" gives
            // R=FF, G=80, B=00, the string "0080FF" and TileColor 33023.
            Color tileColor = ColorTranslator.FromHtml(model.TileColorHex);

            string calculatedColor = tileColor.B.ToString("X2") + tileColor.G.ToString("X2") + tileColor.R.ToString("X2");
            model.TileColor = int.Parse(calculatedColor, NumberStyles.HexNumber);
            try
            {
                // Custom-column values are fetched only for standalone sections; a new section
                // also starts without a default ticket template.
                if (!model.TargetHdSectionId.HasValue)
                {
                    model.CustomCols.FetchValues(ControllerContext.HttpContext, "CustomCols", ModelState);

                    if (createSection)
                        model.DefaultTicketTemplateId = null;
                }

                tHdSection.CreateOrUpdate(model);
            }
            catch (FormatException ex)
            {
                // A FormatException with the custom-column marker message restores the
                // CustomColumns value captured before validation; any other format error becomes a
                // model-level error.
                if (ex.Message.Equals(CustomColumns.ModelErrorException))
                {
                    model.CustomCols = ccBackup;
                }
                else
                {
                    ModelState.AddModelError(string.Empty, ex);
                }

                return EditView(model, createSection);
            }
            catch (ValidationException ex)
            {
                ModelState.AddModelError(ex.Field, ex.Message);
                return EditView(model, createSection);
            }
            catch (InheritanceException ex)
            {
                ModelState.AddModelError("TargetHdSectionId", ex.Message);
                return EditView(model, createSection);
            }

            // Runs only after a successful save. Each NotificationKind value indexes
            // CustomNotifications by its integer value, so the array needs an entry for every
            // value.
            foreach (NotificationKind notification in Enum.GetValues(typeof(NotificationKind)))
                EditNotificationModel.Update(model.iHdSectionId, notification.ToString(), model.CustomNotifications[(int)notification]);

            // In a popup the redirect passes the section id as both sectionId and parentSectionId
            // and marks creation with "createSection".
            if (model.Popup)
                return RedirectToAction("Index", "PopupEmpty", new
                {
                    sectionId = model.iHdSectionId,
                    parentSectionId = model.iHdSectionId,
                    create = createSection ? "createSection" : null,
                    targetHdSectionId = model.TargetHdSectionId
                });

            return RedirectToAction("SectionDetail", "Section", new { id = model.iHdSectionId });
        }

        /// <summary>
        /// Re-renders the edit form after a failed post with the same navigation commands, and the
        /// help page chosen by whether a section is being created or edited.
        /// </summary>
        private ActionResult EditView(SectionEditModel model, bool createSection)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/service-desk/service/" + (createSection ? "create_service" : "edit"));
            ViewBag.NoNav = true;
            return View("~/Views/Section/Edit.cshtml", model);
        }

        /// <summary>
        /// Prepares an empty section form; parentSectionId 0 means a top-level section with ticket
        /// type 1 and 9999 reopen days.
        /// </summary>
        [AccessAuthorize(Roles = "Administrator,SettingsManager")]
        public ActionResult Create(int parentSectionId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/service-desk/service/create-service");

            SectionEditModel model = new SectionEditModel();
            model.ShowInServiceCatalog = true;

            if (parentSectionId != 0)
            {
                // A child section starts with its parent's tag prefix and suffix, contact data,
                // ticket type, tile colour, shown user fields, reopen days and building.
                SectionEditModel parentSection = new SectionEditModel().Get(parentSectionId);

                model.iHdSectionId = 0;
                model.liHdSectionParentHdSectionId = parentSectionId;
                model.sHdSectionMessageTagPrefix = parentSection.sHdSectionMessageTagPrefix;
                model.sHdSectionMessageTagSuffix = parentSection.sHdSectionMessageTagSuffix;
                model.sHdSectionEmail = parentSection.sHdSectionEmail;
                model.sHdSectionPhone = parentSection.sHdSectionPhone;
                model.TicketTypeId = parentSection.TicketTypeId;
                model.TileColor = parentSection.TileColor;
                model.sHdSectionUserShowFields = parentSection.sHdSectionUserShowFields;
                model.nHdSectionUserReopenDays = parentSection.nHdSectionUserReopenDays;
                model.liHdSectionBuildingId = parentSection.liHdSectionBuildingId;
            }
            else
            {
                model.TicketTypeId = 1;
                model.nHdSectionUserReopenDays = 9999;
            }

            // Reverses the byte order Edit uses: stored 33023 (0x0080FF) is read as R=00, G=80,
            // B=FF, swapped to (FF, 80, 00) and shown as "#FF8000".
            if (model.TileColor.HasValue)
            {
                Color inputColor = Color.FromArgb(model.TileColor.Value);
                Color outputColor = Color.FromArgb(inputColor.B, inputColor.G, inputColor.R);
                model.TileColorHex = "#" + outputColor.R.ToString("X2") + outputColor.G.ToString("X2") + outputColor.B.ToString("X2");
            }
            else if (model.AllColors.Any())
            {
                // The live services' most used colour; a database without live services (a new one) has none, and
                // the form then starts with the default tile colour (below).
                model.AllColors.FirstOrDefault().Selected = true;
                // The first colour's Value is taken as a bare hex string and goes through the same
                // blue-green-red conversion as Edit.
                model.TileColorHex = "#" + model.AllColors.FirstOrDefault().Value;
                Color tileColor = ColorTranslator.FromHtml(model.TileColorHex);

                string calculatedColor = tileColor.B.ToString("X2") + tileColor.G.ToString("X2") + tileColor.R.ToString("X2");
                model.TileColor = int.Parse(calculatedColor, NumberStyles.HexNumber);
            }
            else
            {
                // The form posts TileColor back, and the binder's validation of the posted form reads DarkColor,
                // which needs a colour (and Edit stores TileColorHex).
                model.TileColor = tHdSection.DefaultTileColor;
                model.TileColorHex = "#" + model.TileColorHexaString;
            }


            return View("Edit", model);
        }

        /// <summary>
        /// Removes or restores a section depending on removeSection; an InheritanceException is
        /// returned as success false with its message, not as an error page.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult RemoveOrRecover(int sectionId, bool removeSection)
        {
            try
            {
                tHdSection.RemoveOrRecoverSection(sectionId, removeSection);
            }
            catch (InheritanceException ex)
            {
                return Json(new { success = false, message = ex.Message });
            }

            return Json(new { success = true });
        }

        /// <summary>
        /// Read-only session state keeps this lookup from locking the session for other requests.
        /// </summary>
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetCurrentUserSolverRights(int? sectionId)
        {
            bool assigneeRolesFunctionality = DbProperty.AssignToSolverChecked;
            // The non-short-circuit | runs both the solver and the operator query even when the
            // first is already true.
            bool isSolverOrOperator = tPerson.IsSectionSolver(PersonPrincipal.CurrentPersonId, (int)sectionId)
                                      | tPerson.IsSectionOperator(PersonPrincipal.CurrentPersonId, (int)sectionId);

            // Both suggested-solver and pass-to-operator flags stay false whenever the
            // assign-to-solver setting is off.
            bool isCurrentPersonSectionSuggestedSolver = assigneeRolesFunctionality && PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole();
            bool passRequestToOperator = assigneeRolesFunctionality && DbProperty.PassRequestToOperator;
            // canAssignSolver is true only when the setting is on and the current person is a
            // solver or operator of the section.
            return Json(new { isSolverOrOperator, isCurrentPersonSectionSuggestedSolver, passRequestToOperator, canAssignSolver = assigneeRolesFunctionality & isSolverOrOperator }, JsonRequestBehavior.AllowGet);
        }

        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetFirstState(int? sectionId)
        {
            // The first state is the section's state with the Created behaviour; when there is
            // none the New behaviour is tried.
            var firstState = Models.Database.TicketState.GetByBehaviorId(TicketStateBehavior.BehaviorId.Created, (int)sectionId)
                             ?? Models.Database.TicketState.GetByBehaviorId(TicketStateBehavior.BehaviorId.New, (int)sectionId);

            // With neither state found the client gets id 0 and a null solver-group role.
            int firstStateId = firstState == null ? 0 : firstState.id;
            int? firstStateSolverGroupRoleId = firstState?.SolverGroupRoleId;

            return Json(new { firstStateId, firstStateSolverGroupRoleId }, JsonRequestBehavior.AllowGet);
        }
    }
}

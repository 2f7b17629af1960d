/*
 * Serves the administration pages for service-desk sections: listing them as a tree or grid,
 * moving, copying and bulk editing them, exporting and importing them as XML, and feeding tree and
 * search data to section pickers. Most actions hand off to static members of Section, tHdSection,
 * Sections and the model classes, while the injected ISectionService is used only for section
 * names and related ticket rules. Bulk edit validates only the fields whose "Enabled" flag is set,
 * then loads each selected section, copies the enabled fields onto it and saves it. Import takes
 * two requests: CheckImport parses and validates the upload and stores the parsed configuration in
 * Session under a new GUID, and Import later reads it back by that GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Mvc;
using Mimerex.API.SD;
using Mimerex.API.SD.Model;
using Mimerex.API.SD.Model.XmlExport;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Section = Mimerex.API.SD.Section;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// Every action needs one of these three roles plus the SD module unless it overrides this; the
    /// tree actions below relax it to the module alone, and GetSectionsNames also admits
    /// SolverTeam.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class SectionsController : Infrastructure.Controller
    {
        /// <summary>
        /// Used only by GetSectionsNames and ExistsRelatedTicketRulesOutOfSubtree; the other
        /// actions call static APIs.
        /// </summary>
        private readonly ISectionService sectionService;

        public SectionsController(ISectionService sectionService) : base(SiteIds.Sections, AppIds.Admin)
        {
            this.sectionService = sectionService;
        }

        /// <summary>
        /// The helper flags are serialized to JSON and handed to the command setup, so the page's
        /// commands start with removed sections hidden; sectionId goes to the model unchanged.
        /// </summary>
        public ActionResult Index(int? sectionId = null)
        {
            SectionsHelper helper = new SectionsHelper();
            helper.SectionRemoved = true;
            helper.HideRemoved = true;

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SectionIndex, new JavaScriptSerializer().Serialize(helper));
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service");

            return View(new SectionsModel(Url, sectionId));
        }

        public ActionResult GetDetail(int sectionId)
        {
            return PartialView("~/Views/Section/_Detail.cshtml", SectionDetailsModel.Get(sectionId));
        }

        /// <summary>
        /// Returns nothing, so the client gets an empty response on success; a null parentId is
        /// passed to Section.Move as is.
        /// </summary>
        public void MoveSections(int sectionId, int? parentId)
        {
            Section.Move(sectionId, parentId);
        }

        /// <summary>
        /// Returns 1 as a plain success marker; any failure inside Section.Copy surfaces as an
        /// exception instead.
        /// </summary>
        public ActionResult CopySections(int? selectedSectionId, int copiedSectionId, bool copyWithSubtree, bool showRemoved)
        {
            Section.Copy(copiedSectionId, selectedSectionId, copyWithSubtree, PersonPrincipal.CurrentPersonId);
            return Json(1);
        }

        /// <summary>
        /// With showRemoved given, this renders the tree with that flag and leaves the user setting
        /// alone; without it, the stored grid/tree setting is flipped and the new mode is rendered,
        /// e.g. true (grid) becomes false and the tree comes back with removed sections hidden.
        /// </summary>
        public ActionResult ShowSectionAsTreeOrGrid(bool? showRemoved)
        {
            if (showRemoved.HasValue) return PartialView("~/Views/Sections/_SectionsTree.cshtml", new SectionsTreeModel(0, Url, showRemoved.Value));

            CurrentUserSettings.AdminSectionShowedAsGrid.Value = !CurrentUserSettings.AdminSectionShowedAsGrid.Value;

            return CurrentUserSettings.AdminSectionShowedAsGrid.Value
                ? PartialView("~/Views/Sections/_SectionsGrid.cshtml", new SectionsModel(Url))
                : PartialView("~/Views/Sections/_SectionsTree.cshtml", new SectionsTreeModel(0, Url, false));
        }

        /// <summary>
        /// The comma-separated id string is stored as is; Edit splits it only when saving.
        /// </summary>
        public ActionResult EditSections(string sectionsIds)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            SectionsEditModel model = new SectionsEditModel();
            model.SelectedIds = sectionsIds;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/multi-edit/edit");
            return View("Edit", model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Edit(SectionsEditModel model, bool isPopup)
        {
            // Only these four fields have checks, and they run only when at least one of them is
            // enabled; other enabled fields are copied without validation.
            if (model.sHdSectionShortEnabled || model.sHdSectionEmailEnabled || model.sHdSectionMessageTagPrefixEnabled || model.sHdSectionMessageTagSuffixEnabled)
            {
                if (model.sHdSectionShortEnabled && string.IsNullOrEmpty(model.sHdSectionShort))
                {
                    ModelState.AddModelError(nameof(model.sHdSectionShort), Localization.FillInThisField);
                }

                if (model.sHdSectionEmailEnabled && string.IsNullOrEmpty(model.sHdSectionEmail))
                {
                    ModelState.AddModelError(nameof(model.sHdSectionEmail), Localization.FillInThisField);
                }
                // Each of prefix and suffix gets at most one error: empty text reports a missing
                // value, and only non-empty text is checked for allowed characters.
                if (model.sHdSectionMessageTagPrefixEnabled)
                {
                    if (string.IsNullOrEmpty(model.sHdSectionMessageTagPrefix))
                        ModelState.AddModelError(nameof(model.sHdSectionMessageTagPrefix), Localization.FillInThisField);
                    else if (!model.ValidatePrefixSuffix(model.sHdSectionMessageTagPrefix)) 
                        ModelState.AddModelError(nameof(model.sHdSectionMessageTagPrefix), Localization.PrefixSuffixAllowedChars);
                }
                if (model.sHdSectionMessageTagSuffixEnabled)
                {
                    if (string.IsNullOrEmpty(model.sHdSectionMessageTagSuffix))
                        ModelState.AddModelError(nameof(model.sHdSectionMessageTagSuffix), Localization.FillInThisField);
                    else if (!model.ValidatePrefixSuffix(model.sHdSectionMessageTagSuffix)) 
                        ModelState.AddModelError(nameof(model.sHdSectionMessageTagSuffix), Localization.PrefixSuffixAllowedChars);
                }

                // IsValid also reflects model-binding errors, and it is read only inside this
                // block.
                if (!ModelState.IsValid)
                {
                    // The re-rendered form gets the same commands and help link as EditSections,
                    // plus NoNav and the popup flag so it stays in the same container.
                    ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/multi-edit/edit");
                    ViewBag.NoNav = true;
                    ViewBag.isPopup = isPopup;
                    return View("~/Views/Sections/Edit.cshtml", model);
                }
            }
            
            // The HTML color is stored in blue-green-red order: "#1E90FF" gives R=1E, G=90, B=FF,
            // the string "FF901E", and the integer 16748574. This runs even when the tile color is
            // not enabled, but the value is copied to sections only when it is.
            Color color = ColorTranslator.FromHtml(model.TileColorHex);
            string tileColor = color.B.ToString("X2") + color.G.ToString("X2") + color.R.ToString("X2");
            model.TileColor = Int32.Parse(tileColor, System.Globalization.NumberStyles.HexNumber);
            // All ids are parsed before any save, so a non-numeric or empty entry throws
            // FormatException and no section is changed.
            foreach (int id in model.SelectedIds.Split(',').Select(n => Convert.ToInt32(n)).ToArray())
            {
                SectionEditModel save = SectionEditModel.Get(id);
                // Home-page sections are skipped entirely: no field, no save and no notification
                // update.
                if (save.HomePage)
                {
                    continue;
                }
                // Each field is overwritten only when its flag is set; otherwise the value loaded
                // from the section stays.
                if (model.sHdSectionShortEnabled)
                {
                    save.sHdSectionShort = model.sHdSectionShort;
                }
                if (model.mHdSectionDescEnabled)
                {
                    save.mHdSectionDesc = model.mHdSectionDesc;
                }
                if (model.TileTypeEnabled)
                {
                    save.TileType = model.TileType;
                }
                if (model.TileColorHexEnabled)
                {
                    save.TileColor = model.TileColor;
                }
                if (model.KeywordsEnabled)
                {
                    save.Keywords = model.Keywords;
                }

                // The fields in this block are applied only to sections without a
                // TargetHdSectionId; sections with one get only the common fields above.
                if (!save.TargetHdSectionId.HasValue)
                {
                    if (model.sHdSectionEmailEnabled)
                    {
                        save.sHdSectionEmail = model.sHdSectionEmail;
                    }
                    if (model.sHdSectionPhoneEnabled)
                    {
                        save.sHdSectionPhone = model.sHdSectionPhone;
                    }
                    if (model.TicketTypeIdEnabled)
                    {
                        save.TicketTypeId = model.TicketTypeId;
                    }
                    if (model.sHdSectionMessageTagPrefixEnabled)
                    {
                        save.sHdSectionMessageTagPrefix = model.sHdSectionMessageTagPrefix;
                    }
                    if (model.sHdSectionMessageTagSuffixEnabled)
                    {
                        save.sHdSectionMessageTagSuffix = model.sHdSectionMessageTagSuffix;
                    }
                    if (model.bHdSectionFolderEnabled)
                    {
                        save.bHdSectionFolder = model.bHdSectionFolder;
                    }
                    if (model.ForceUseSolverLicenseEnabled)
                    {
                        save.ForceUseSolverLicense = model.ForceUseSolverLicense;
                    }
                    if (model.ShowInServiceCatalogEnabled)
                    {
                        save.ShowInServiceCatalog = model.ShowInServiceCatalog;
                    }
                    if (model.sHdSectionNewHdTicketUrlEnabled)
                    {
                        save.sHdSectionNewHdTicketUrl = model.sHdSectionNewHdTicketUrl;
                    }
                    if (model.sHdSectionUserShowFieldsEnabled)
                    {
                        save.sHdSectionUserShowFields = model.sHdSectionUserShowFields;
                    }
                    if (model.nHdSectionUserReopenDaysEnabled)
                    {
                        save.nHdSectionUserReopenDays = model.nHdSectionUserReopenDays;
                    }
                    if (model.bHdSectionHdTicketUserReadEnabled)
                    {
                        save.bHdSectionHdTicketUserRead = model.bHdSectionHdTicketUserRead;
                    }
                    if (model.UserManagerCanReadTicketsEnabled)
                    {
                        save.UserManagerCanReadTickets = model.UserManagerCanReadTickets;
                    }
                    // Unlike the other fields, the disabled case here also sets
                    // UpdateMyAssetClasses to false on the loaded model before it is saved.
                    if (model.MyAssetsClassesEnabled)
                    {
                        save.MyAssetClasses = model.MyAssetClasses;
                    }
                    else
                    {
                        save.UpdateMyAssetClasses = false;
                    }
                    if (model.sHdSectionHdTicketCustomWorkflowUrlEnabled)
                    {
                        save.sHdSectionHdTicketCustomWorkflowUrl = model.sHdSectionHdTicketCustomWorkflowUrl;
                    }
                    // UseFeedback has no Enabled flag: true turns feedback on and copies the URL,
                    // while false leaves each section's current feedback settings as they are, so
                    // this form can switch feedback on but not off.
                    if (model.UseFeedback)
                    {
                        save.UseFeedback = true;
                        save.CustomFeedbackUrl = model.CustomFeedbackUrl;
                    }
                    // The ten solver and user notification flags are copied together as one group
                    // under a single switch.
                    if (model.sendNotificationsEnabled)
                    {
                        // Solver Notification
                        save.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketCreated = model.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketCreated;
                        save.NotificationSettings.bHdSectionPersonNotifySolverOnNewMessageReceived = model.NotificationSettings.bHdSectionPersonNotifySolverOnNewMessageReceived;
                        save.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketPassed = model.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketPassed;
                        save.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketOpen = model.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketOpen;
                        save.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged = model.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged;
                        save.NotificationSettings.bNotifySolverOnHdTicketReturnedToOperators = model.NotificationSettings.bNotifySolverOnHdTicketReturnedToOperators;

                        // User Notification 
                        save.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketCreated = model.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketCreated;
                        save.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged = model.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged;
                        save.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketResolved = model.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketResolved;
                        save.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketSolverOpen = model.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketSolverOpen;
                    }
                    if (model.ChangeIconEnabled)
                    {
                        save.LibraryIconId = model.LibraryIconId;
                    }
                }
                // Saved once per section, after all enabled fields have been copied onto the
                // loaded model.
                tHdSection.CreateOrUpdate(save);

                // když je options disabled, tak se z něj neposílají jakákoliv data, proto tady nelze číst z tohoto modelu
                if (model.sendNotificationsEnabled)
                foreach (NotificationKind kind in Enum.GetValues(typeof(NotificationKind)))
                {
                    // This runs only inside the notifications condition above; CustomNotifications
                    // is indexed by each NotificationKind's integer value, so it needs an entry at
                    // every such index.
                    EditNotificationModel.Update(id, kind.ToString(), model.CustomNotifications[(int)kind]);
                }
            }

            // A popup gets an empty page to close itself, and a full page is sent back to the
            // section list.
            if (isPopup)
            {
                return View("~/Views/Shared/PopupEmpty.cshtml");
            }
            return RedirectToAction("Index", "Sections");
        }

        /// <summary>
        /// A null or empty id string is ignored; either way the response is empty.
        /// </summary>
        public ActionResult RemoveSlasRights(string sectionsId)
        {
            if (!string.IsNullOrEmpty(sectionsId)) 
                SectionRight.DeleteSlaRightsBySectionIds(sectionsId);
            return new EmptyResult();
        }

        /// <summary>
        /// Module access alone is enough here, so users without the admin roles can load the tree,
        /// which can be tied to a combo by name.
        /// </summary>
        [OverrideAuthorization, AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult SectionsTree(int? currentSectionId, string associatedComboName = "", bool allowWorkWithDirectoriesAndTarget = false, bool showLocalizedNames = true, bool hideLinks = false, int requiredSectionRoles = 0)
        {
            // Removed sections are hidden, and the seventh argument is 0 here, where
            // ExpandSectionsTree passes the section being expanded.
            SectionsTreeModel sectionsTreeModel = new SectionsTreeModel(currentSectionId, Url, false, showLocalizedNames, associatedComboName, allowWorkWithDirectoriesAndTarget, 0, hideLinks, requiredSectionRoles);
            ViewBag.HideLinks = hideLinks;
            return PartialView("_SectionszTree", sectionsTreeModel);
        }

        [OverrideAuthorization, AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public JsonResult ExpandSectionsTree(int sectionId, bool showRemoved, string associatedComboName = "", bool allowWorkWithDirectoriesAndTarget = false, bool showLocalizedNames = true, int requiredSectionRoles = 0)
        {
            // Only the model's sections collection is returned, as JSON that GET requests may
            // read.
            SectionsTreeModel sectionsTreeModel = new SectionsTreeModel(null, Url, showRemoved, showLocalizedNames, associatedComboName, allowWorkWithDirectoriesAndTarget, sectionId, false, requiredSectionRoles);
            return Json(sectionsTreeModel.sections, JsonRequestBehavior.AllowGet);
        }

        [OverrideAuthorization, AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public JsonResult SearchSectionsInTree(string text, int? currentSectionId, bool showLocalizedNames = true, bool hideLinks = false, int requiredSectionRoles = 0)
        {
            // The results are serialized to a JSON string first and then wrapped by Json, so the
            // client receives a JSON string that must be parsed a second time.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return Json(serializer.Serialize(SectionsTreeModel.SearchSections(text, currentSectionId, Url, showLocalizedNames, hideLinks, requiredSectionRoles)), JsonRequestBehavior.AllowGet);
        }

        public FileStreamResult DownloadSection(int? sectionId, bool includeSubTree)
        {
            // The name is the section's short name, or the localized all-services text when no id
            // is given, followed by a minute-precision timestamp, e.g. "HR-" plus date digits and
            // "-1405.xml". If no section is found, the ?. yields null and the name starts with
            // "-".
            string fileName = (sectionId.HasValue ? tHdSection.Get(sectionId.Value, true)?.sHdSectionShort : Localization.AllServices) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".xml";
            // The XML stream comes from Sections.Export, with the subtree included only when
            // asked.
            return new FileStreamResult(Sections.Export(sectionId, includeSubTree), "application/xml")
            {
                FileDownloadName = fileName
            };
        }

        public ActionResult NewFormField(string sectionIds, string excludeColumnIds)
        {
            // Lists the columns available across all given sections, minus the excluded ones; the
            // id strings pass through unparsed and the section ids go back to the view.
            SectionNewTicketFormColumns result = SectionNewTicketFormColumns.GetAvailibleColumnsMultiple(sectionIds, excludeColumnIds);
            result.SectionIds = sectionIds;
            return PartialView("~/Views/Section/FormEditor/_FieldSelector.cshtml", result);
        }

        [HttpPost]
        public ActionResult CheckImport(HttpPostedFileBase file, int? parentSectionId)
        {
            // Malformed XML makes Deserialize throw, so no validation or session entry happens for
            // such a file.
            XmlSerializer serializer = new XmlSerializer(typeof(MimerexConfigurationXmlModel));
            MimerexConfigurationXmlModel config = (MimerexConfigurationXmlModel)serializer.Deserialize(file.InputStream);

            // Same reference as config; it is stored in Session below whether or not validation
            // passes.
            MimerexConfigurationXmlModel sessionConfig = config;
            ImportViewModel result = Sections.ValidateBeforeImport(parentSectionId, config, PersonPrincipal.CurrentPersonId);
            result.BuildHtml(false);
            result.FileName = Path.GetFileName(file.FileName);
            // Only a valid result gets the import commands, which gives the page its way to go
            // ahead with the import.
            if (result.Valid)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ImportSections);
            }

            // A fresh GUID keys the parsed configuration in Session and goes back in the result,
            // so the follow-up Import request can name it.
            result.XmlGuid = Guid.NewGuid().ToString();
            Session[result.XmlGuid] = sessionConfig;
            result.ParentSectionId = parentSectionId;
            return View(result);
        }

        public JsonResult Import(int? parentSectionId, string xmlGuid)
        {
            // The as-cast gives null when the key is missing or the session has ended, and that
            // null is passed on to Sections.Import.
            MimerexConfigurationXmlModel config = Session[xmlGuid] as MimerexConfigurationXmlModel;
            ImportViewModel result = Sections.Import(parentSectionId, config, PersonPrincipal.CurrentPersonId);
            // BuildHtml gets true here and false in CheckImport; only the built HtmlInfo is
            // returned, and the Session entry is left in place.
            result.BuildHtml(true);
            result.LogImport();
            return Json(result.HtmlInfo, JsonRequestBehavior.AllowGet);
        }

        [HttpPost, ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [OverrideAuthorization, AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager, SolverTeam")]
        public ActionResult GetSectionsNames(SectionsListModel model)
        {
            // Caching is blocked twice, by the attribute and by this header, so each call returns
            // fresh names.
            Response.CacheControl = "no-cache";

            // "Knowledge" and "News" replace the grid with their own list type; any other value
            // keeps whatever model binding put in SectionsGrid.
            if (model.GridType == "Knowledge")
            {
                model.SectionsGrid = new KnowledgeSectionsList();
            }
            else if (model.GridType == "News")
            {
                model.SectionsGrid = new NewsHdSectionList();
            }

            // After loading the selection, each selected key is parsed with int.Parse, so a
            // non-numeric key throws.
            model.SectionsGrid.LoadSelected(nameof(model.SectionsGrid), null);
            
            string hdTemplateSectionsNames = sectionService.GetSectionNames(model.SectionsGrid.SelectedKeyValues.Select(int.Parse).ToList(), PersonPrincipal.CurrentPerson.LocaleId());

            // Unchecks the selection when none of the sections exist
            List<string> selectedValues = new List<string>();
            // An empty names string is taken to mean none of the selected sections exist, and then
            // "-1" is returned in place of the selected keys.
            if (hdTemplateSectionsNames != "")
            {
                selectedValues = model.SectionsGrid.SelectedKeyValues;
            }
            else
            {
                selectedValues.Add("-1");
            }

            // The client receives both the joined names and the keys it should keep selected.
            return Json(new { hdTemplateSectionsNames, selectedValues });
        }

        public ActionResult ExistsRelatedTicketRulesOutOfSubtree(int sectionId, bool includeSubTree)
        {
            // True when at least one related ticket rule lies outside the section or its subtree,
            // as chosen by includeSubTree.
            bool result = sectionService.GetRelatedTicketRulesOutOfSectionSubtree(sectionId, includeSubTree).Any();
            return Json(result, JsonRequestBehavior.AllowGet);
        }
    }
}

/*
 * Serves the Service Desk administration pages for sections: listing them as a tree or grid,
 * moving, copying, bulk editing, exporting to XML and importing from XML, and supplying tree and
 * name lookups to other pages. Most actions pass the work to the section API types, model classes
 * or the two injected services, then return views, partial views or small JSON objects that client
 * scripts read. Bulk editing validates the posted SectionsEditModel, then loads each selected
 * section, copies only the fields whose Enabled flag is set and saves it. Import takes two calls.
 * CheckImport parses and validates the uploaded file and stores the parsed model in session state
 * under a new GUID, and Import later reads it back by that GUID, so CheckImport must run first in
 * the same session.
 */
using Mimerex.API.SD.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.IO;
using System.Xml.Serialization;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;
using MimerexConfigurationXmlModel = Mimerex.API.SD.Model.XmlExport.MimerexConfigurationXmlModel;
using ImportViewModel = Mimerex.API.SD.Model.XmlExport.ImportViewModel;
using SectionApi = Mimerex.API.SD.Section;
using SectionsApi = Mimerex.API.SD.Sections;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Controller for management services
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class SectionsController : Infrastructure.Controller
    {
        /// <summary>
        /// Injected service used for section name lookups and for checking related ticket rules.
        /// </summary>
        private readonly ISectionService _sectionService;
        /// <summary>
        /// Injected service that lists the columns available to the new-ticket form editor.
        /// </summary>
        private readonly INewTicketSectionFormService _sectionFormService;
        /// <summary>
        /// The base constructor receives the site and application identifiers for this controller.
        /// </summary>
        public SectionsController(ISectionService sectionService, INewTicketSectionFormService sectionFormService)
            : base(SiteIds.Sections, AppIds.Admin)
        {
            _sectionService = sectionService;
            _sectionFormService = sectionFormService;
        }

        /// <summary>
        /// The optional sectionId is passed with the URL helper to SectionsModel; null is its
        /// default.
        /// </summary>
        public ActionResult Index(int? sectionId = null)
        {
            // These flags are serialized to JSON and given to the navigation commands for the
            // section index page.
            var commands = new SectionsHelper
            {
                SectionRemoved = true,
                HideRemoved = true
            };

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SectionIndex, new JavaScriptSerializer().Serialize(commands));
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service");

            return View(new SectionsModel(Url, sectionId));
        }

        public ActionResult GetDetail(int sectionId)
        {
            // Renders the detail partial for one section from a newly loaded SectionDetailsModel.
            return PartialView("~/Views/Section/_Detail.cshtml", new SectionDetailsModel().Get(sectionId));
        }

        /// <summary>
        /// Moves a section under a new parent; a null parentId is passed to the API unchanged.
        /// </summary>
        public ActionResult MoveSections(int sectionId, int? parentId)
        {
            // An InheritanceException from the move becomes a failure object carrying its message
            // so the client can show it; no other exception is caught here.
            try
            {
                SectionApi.Move(sectionId, parentId);
            }
            catch (InheritanceException e)
            {
                return Json(new { success = false, message = e.Message });
            }
            return Json(new { success = true });
        }

        public ActionResult CopySections(int? selectedSectionId, int copiedSectionId, bool copyWithSubtree, bool showRemoved)
        {
            try
            {
                // Copies copiedSectionId under selectedSectionId, with or without its subtree, and
                // records the current person; only an InheritanceException becomes a JSON failure.
                SectionApi.Copy(copiedSectionId, selectedSectionId, copyWithSubtree, PersonPrincipal.CurrentPersonId);
            }
            catch (InheritanceException e)
            {
                return Json(new { success = false, message = e.Message });
            }
            return Json(new { success = true });
        }

        public ActionResult ShowSectionAsTreeOrGrid(bool? showRemoved)
        {
            // When the caller asks for a specific removed-items filter, the tree comes back with
            // that filter and the grid/tree preference is left as it is.
            if (showRemoved != null)
            {
                return PartialView("~/Views/Sections/_SectionsTree.cshtml", new SectionsTreeModel(0, Url, showRemoved.Value));
            }

            // Otherwise each call flips the user's stored preference, and the returned view
            // matches the new value: a call while the grid is shown returns the tree, and the next
            // call returns the grid.
            CurrentUserSettings.AdminSectionShowedAsGrid.Value = !CurrentUserSettings.AdminSectionShowedAsGrid.Value;

            if (CurrentUserSettings.AdminSectionShowedAsGrid.Value)
            {
                return PartialView("~/Views/Sections/_SectionsGrid.cshtml", new SectionsModel(Url));
            }
            return PartialView("~/Views/Sections/_SectionsTree.cshtml", new SectionsTreeModel(0, Url));
        }

        public ActionResult EditSections(string sectionsIds)
        {
            // The bulk edit form offers only the submit/OK command.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

            // SelectedIds keeps the comma-separated id list so the POST to Edit can split it back
            // into section ids.
            var _model = new SectionsEditModel
            {
                SelectedIds = sectionsIds
            };
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/multi-edit/edit");

            return View("Edit", _model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(SectionsEditModel model, bool isPopup)
        {
            // The required-field and format checks in this block run only when at least one of the
            // five flags in the condition is enabled.
            if (model.sHdSectionShortEnabled || model.sHdSectionEmailEnabled || model.sHdSectionMessageTagPrefixEnabled || model.nHdSectionOrderEnabled
                || model.sHdSectionMessageTagSuffixEnabled)
            {
                if (model.sHdSectionShortEnabled && string.IsNullOrEmpty(model.sHdSectionShort))
                    ModelState.AddModelError("sHdSectionShort", Localization.FillInThisField);

                if (model.sHdSectionEmailEnabled && string.IsNullOrEmpty(model.sHdSectionEmail))
                    ModelState.AddModelError("sHdSectionEmail", Localization.FillInThisField);

                if (model.TicketTypeIdEnabled && model.TicketTypeId == 0)
                    ModelState.AddModelError("TicketTypeId", Localization.FillInThisField);

                if (model.sHdSectionMessageTagPrefixEnabled)
                {
                    if (string.IsNullOrEmpty(model.sHdSectionMessageTagPrefix))
                        ModelState.AddModelError("sHdSectionMessageTagPrefix", Localization.FillInThisField);
                    else if (!model.ValidatePrefixSuffix(model.sHdSectionMessageTagPrefix))
                        ModelState.AddModelError("sHdSectionMessageTagPrefix", Localization.PrefixSuffixAllowedChars);
                }

                if (model.sHdSectionMessageTagSuffixEnabled)
                {
                    if (string.IsNullOrEmpty(model.sHdSectionMessageTagSuffix))
                        ModelState.AddModelError("sHdSectionMessageTagSuffix", Localization.FillInThisField);
                    else if (!model.ValidatePrefixSuffix(model.sHdSectionMessageTagSuffix))
                        ModelState.AddModelError("sHdSectionMessageTagSuffix", Localization.PrefixSuffixAllowedChars);
                }

                // Display order must fall within 0 to 999999, both ends included.
                if (model.nHdSectionOrder < 0 || model.nHdSectionOrder > 999999)
                    ModelState.AddModelError("nHdSectionOrder", string.Format(Localization.InsertNumberBetween, 0, 999999));
            }

            // Custom column values are checked against the posted request first, and failures are
            // reported back through InvalidFormat.
            model.CustomCols.ValidateValues(ControllerContext.HttpContext, nameof(model.CustomCols));

            if (!string.IsNullOrEmpty(model.CustomCols.InvalidFormat))
            {
                // InvalidFormat is read as semicolon-separated pairs whose first element is a
                // field key; the loop steps by two and ignores a trailing unpaired element.
                // Example: "Col1_Suggest;x;" splits into three items, so only i = 0 runs, and the
                // key becomes Col1.
                string[] messages = model.CustomCols.InvalidFormat.Split(new[] { ';' });

                for (int i = 0; i < messages.Length-1; i=i+2)
                {
                    string key = messages[i];

                    // A Suggest key is mapped back to its base field by cutting its last eight
                    // characters, the length of "_Suggest".
                    if (messages[i].Contains("_Suggest"))
                    {
                        key = messages[i].Substring(0, messages[i].Length - 8);
                    }

                    ModelState.AddModelError(key, Localization.InvalidValue);
                }

                // A model-wide message is added on top of the per-field ones.
                ModelState.AddModelError("", Localization.InvalidFormat);
            }

            // The HTML color is stored as an integer in blue-green-red byte order. Example:
            // #FF8000 gives R=FF, G=80, B=00, so the hex string is "0080FF" and TileColor becomes
            // 33023.
            var hexColor = ColorTranslator.FromHtml(model.TileColorHex);
            string hex = hexColor.B.ToString("X2") + hexColor.G.ToString("X2") + hexColor.R.ToString("X2");
            model.TileColor = int.Parse(hex, System.Globalization.NumberStyles.HexNumber);

            try
            {
                // FetchValues receives ModelState so it can record its own errors. A
                // FormatException whose message equals CustomColumns.ModelErrorException is not
                // added again; any other is added as a model-wide error.
                model.CustomCols.FetchValues(ControllerContext.HttpContext, "customCols", ModelState);
            }
            catch (FormatException ex)
            {
                if (!ex.Message.Equals(CustomColumns.ModelErrorException))
                {
                    ModelState.AddModelError(string.Empty, ex);
                }
            }

            // On any error the edit view is rendered again with its popup and navigation settings
            // and nothing is saved, so no selected section changes.
            if (!ModelState.IsValid)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/multi-edit/edit");
                ViewBag.NoNav = true;
                ViewBag.isPopup = isPopup;
                return View("~/Views/Sections/Edit.cshtml", model);
            }

            // Every comma-separated entry must be an integer; otherwise Convert.ToInt32 throws
            // before any section is saved.
            int[] sectionsIds = model.SelectedIds.Split(new[] { ',' }).Select(n => Convert.ToInt32(n)).ToArray();

            foreach (int sectionId in sectionsIds)
            {
                // Each section is loaded in full, so fields that are not enabled in the form keep
                // their stored values when it is written back.
                SectionEditModel _sectionModel = new SectionEditModel().Get(sectionId);

                // Sections flagged as HomePage are skipped entirely: they are not saved and their
                // notifications are not updated.
                if (!_sectionModel.HomePage)
                {
                    if (model.sHdSectionShortEnabled)
                    {
                        _sectionModel.sHdSectionShort = model.sHdSectionShort;
                    }

                    if (model.mHdSectionDescEnabled)
                    {
                        _sectionModel.mHdSectionDesc = model.mHdSectionDesc;
                    }

                    if (model.TileTypeEnabled)
                    {
                        _sectionModel.TileType = model.TileType;
                    }

                    if (model.TileColorHexEnabled)
                    {
                        _sectionModel.TileColor = model.TileColor;
                    }

                    if (model.nHdSectionOrderEnabled)
                    {
                        _sectionModel.nHdSectionOrder = model.nHdSectionOrder;
                    }

                    if (model.KeywordsEnabled)
                    {
                        _sectionModel.Keywords = model.Keywords;
                    }

                    // The following settings are copied only to sections without a
                    // TargetHdSectionId; sections that have one still receive the general fields
                    // above.
                    if (_sectionModel.TargetHdSectionId == null)
                    {
                        if (model.sHdSectionEmailEnabled)
                        {
                            _sectionModel.sHdSectionEmail = model.sHdSectionEmail;
                        }

                        if (model.sHdSectionPhoneEnabled)
                        {
                            _sectionModel.sHdSectionPhone = model.sHdSectionPhone;
                        }

                        if (model.TicketTypeIdEnabled)
                        {
                            _sectionModel.TicketTypeId = model.TicketTypeId;
                        }

                        if (model.sHdSectionMessageTagPrefixEnabled)
                        {
                            _sectionModel.sHdSectionMessageTagPrefix = model.sHdSectionMessageTagPrefix;
                        }

                        if (model.sHdSectionMessageTagSuffixEnabled)
                        {
                            _sectionModel.sHdSectionMessageTagSuffix = model.sHdSectionMessageTagSuffix;
                        }

                        if (model.DefaultLanguageEnabled)
                        {
                            _sectionModel.DefaultLanguageId = model.DefaultLanguageId;
                        }

                        if (model.DefaultTimeZoneEnabled)
                        {
                            _sectionModel.DefaultTimeZone = model.DefaultTimeZone;
                        }

                        if (model.bHdSectionFolderEnabled)
                        {
                            _sectionModel.bHdSectionFolder = model.bHdSectionFolder;
                        }

                        if (model.ForceUseSolverLicenseEnabled)
                        {
                            _sectionModel.ForceUseSolverLicense = model.ForceUseSolverLicense;
                        }

                        if (model.ShowInServiceCatalogEnabled)
                        {
                            _sectionModel.ShowInServiceCatalog = model.ShowInServiceCatalog;
                        }

                        if (model.sHdSectionNewHdTicketUrlEnabled)
                        {
                            _sectionModel.sHdSectionNewHdTicketUrl = model.sHdSectionNewHdTicketUrl;
                        }

                        if (model.sHdSectionUserShowFieldsEnabled)
                        {
                            _sectionModel.sHdSectionUserShowFields = model.sHdSectionUserShowFields;
                        }

                        if (model.nHdSectionUserReopenDaysEnabled)
                        {
                            _sectionModel.nHdSectionUserReopenDays = model.nHdSectionUserReopenDays;
                        }

                        if (model.bHdSectionHdTicketUserReadEnabled)
                        {
                            _sectionModel.bHdSectionHdTicketUserRead = model.bHdSectionHdTicketUserRead;
                        }

                        if (model.UserManagerCanReadTicketsEnabled)
                        {
                            _sectionModel.UserManagerCanReadTickets = model.UserManagerCanReadTickets;
                        }

                        if (model.MyAssetsClassesEnabled)
                        {
                            _sectionModel.MyAssetClasses = model.MyAssetClasses;
                        }
                        else
                        {
                            // When asset classes are not being edited, this flag tells the save to
                            // leave the section's existing asset class list alone.
                            _sectionModel.UpdateMyAssetClasses = false;
                        }

                        if (model.sHdSectionHdTicketCustomWorkflowUrlEnabled)
                        {
                            _sectionModel.sHdSectionHdTicketCustomWorkflowUrl = model.sHdSectionHdTicketCustomWorkflowUrl;
                        }

                        if (model.UseFeedbackEnabled)
                        {
                            _sectionModel.UseFeedback = model.UseFeedback;
                            // The custom feedback URL is kept only when feedback is on and a URL
                            // was given; turning feedback off or leaving the URL empty clears it.
                            if (model.UseFeedback && !string.IsNullOrEmpty(model.CustomFeedbackUrl))
                            {
                                _sectionModel.CustomFeedbackUrl = model.CustomFeedbackUrl;
                            }
                            else
                            {
                                _sectionModel.CustomFeedbackUrl = null;
                            }
                        }

                        if (model.sendNotificationsEnabled)
                        {
                            // All ten notification switches are copied together as one group,
                            // controlled by the single sendNotificationsEnabled flag.
                            _sectionModel.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketCreated = model.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketCreated;
                            _sectionModel.NotificationSettings.bHdSectionPersonNotifySolverOnNewMessageReceived = model.NotificationSettings.bHdSectionPersonNotifySolverOnNewMessageReceived;
                            _sectionModel.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketPassed = model.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketPassed;
                            _sectionModel.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketOpen = model.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketOpen;
                            _sectionModel.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged = model.NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged;
                            _sectionModel.NotificationSettings.bNotifySolverOnHdTicketReturnedToOperators = model.NotificationSettings.bNotifySolverOnHdTicketReturnedToOperators;
                            _sectionModel.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketCreated = model.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketCreated;
                            _sectionModel.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged = model.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged;
                            _sectionModel.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketResolved = model.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketResolved;
                            _sectionModel.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketSolverOpen = model.NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketSolverOpen;
                        }

                        if (model.ChangeIconEnabled)
                        {
                            _sectionModel.LibraryIconId = model.LibraryIconId;
                        }

                        // Only custom columns marked as enabled are copied. Each is matched to the
                        // section's columns by its sColumn name, the first match takes the value,
                        // and the search stops there.
                        foreach (var customColumn in model.CustomCols.Values)
                        {
                            if (customColumn.ValueEnabled)
                            {
                                for (int i = 0; i < _sectionModel.CustomCols.Values.Count(); i++)
                                {
                                    if (_sectionModel.CustomCols.Values.ElementAt(i).Column.sColumn == customColumn.Column.sColumn)
                                    {
                                        _sectionModel.CustomCols.Values.ElementAt(i).Value = customColumn.Value;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Saves the merged model; fields not enabled in the bulk form still hold the
                    // values loaded for this section.
                    tHdSection.CreateOrUpdate(_sectionModel);

                    // uloz notifikace
                    if (model.sendNotificationsEnabled)
                    {
                        // Custom notification texts are saved per NotificationKind after the
                        // section itself. They are indexed by the enum's numeric value, so
                        // CustomNotifications needs an entry at each of those indexes.
                        foreach (NotificationKind kind in Enum.GetValues(typeof(NotificationKind)))
                        {
                            EditNotificationModel.Update(sectionId, kind.ToString(), model.CustomNotifications[(int)kind]);
                        }
                    }
                }
            }

            // A popup submission goes to an empty popup page; otherwise the user returns to the
            // section list.
            if (isPopup)
            {
                return RedirectToAction("Index", "PopupEmpty", new { IsPopupWindow = true });
            }
            return RedirectToAction("Index", "Sections");
        }

        public ActionResult RemoveSlasRights(string sectionsId)
        {
            // Nothing is deleted for a null or empty id string, and the response is empty in every
            // case.
            if (!String.IsNullOrEmpty(sectionsId))
                SectionRight.DeleteSlaRightsBySectionIds(sectionsId);

            return new EmptyResult();
        }

        /// <summary>
        /// OverrideAuthorization drops the class-level role list, so this tree and the lookups
        /// below it require only the SD module.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult SectionsTree(int? currentSectionId, string associatedComboName = "", bool allowWorkWithDirectoriesAndTarget = false, bool showLocalizedNames = true, bool hideLinks = false, int requiredSectionRoles = 0)
        {
            // All options pass straight through to SectionsTreeModel, and hideLinks is also given
            // to the partial through ViewBag.
            var model = new SectionsTreeModel(currentSectionId, Url, showLocalizedNames: showLocalizedNames, associatedComboName: associatedComboName, allowWorkWithDirectoriesAndTarget: allowWorkWithDirectoriesAndTarget, hideLinks: hideLinks, requiredSectionRoles: requiredSectionRoles);
            ViewBag.HideLinks = hideLinks;
            return PartialView("_SectionszTree", model);
        }

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public JsonResult ExpandSectionsTree(int sectionId, bool showRemoved, string associatedComboName = "", bool allowWorkWithDirectoriesAndTarget = false, bool showLocalizedNames = true, int requiredSectionRoles = 0, bool loadNextChildren = false)
        {
            // Loads the children of sectionId for lazy tree expansion, using the removed-items
            // filter and role requirement the caller gives.
            var sections = new SectionsTreeModel(null, Url, showRemoved, showLocalizedNames: showLocalizedNames, associatedComboName: associatedComboName, allowWorkWithDirectoriesAndTarget: allowWorkWithDirectoriesAndTarget, expandSectionId: sectionId, requiredSectionRoles: requiredSectionRoles).sections;

            IEnumerable<SectionInTree> sectionsLimit = sections;

            // Children are paged at 250. The first request returns up to 250 children plus a
            // show-more node, and a request with loadNextChildren returns everything after the
            // first 250. Example: 600 children give 251 entries first, then the remaining 350.
            if (loadNextChildren)
            {
                sectionsLimit = sections.Skip(250);
            }
            else if (sections.Count > 250)
            {
                // The show-more node uses the negated parent id as its own id and points at the
                // parent through pId; its icon follows the dark or light theme.
                SectionInTree showMore = new SectionInTree()
                {
                    id = -sectionId,
                    pId = sectionId,
                    name = Localization.ShowMore + " " + Localization.Dots,
                    icon = ThemeColor.GetSelectedTheme() == ThemeColor.ThemeId.Dark ? Url.Content("~/Content/img/dropdownDark.svg") : Url.Content("~/Content/img/dropdown.svg"),
                    showMore = true
                };
                sectionsLimit = sections.Take(250).Append(showMore);
            }

            // MaxJsonLength is raised to int.MaxValue so large trees are not rejected by the
            // serializer's length limit, and GET requests are allowed.
            JsonResult data = new JsonResult 
            {
                Data = sectionsLimit,
                JsonRequestBehavior = JsonRequestBehavior.AllowGet,
                MaxJsonLength = int.MaxValue 
            };
            return data;
        }

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        [ValidateInput(false)]
        public JsonResult SearchSectionsInTree(string text, int? currentSectionId, bool showLocalizedNames = true, bool hideLinks = false, int requiredSectionRoles = 0)
        {
            // An empty search text returns the normal tree for currentSectionId; any other text
            // runs a search instead.
            var sections = string.IsNullOrEmpty(text)
                ? new SectionsTreeModel(currentSectionId, Url, showLocalizedNames: showLocalizedNames, associatedComboName: null, hideLinks: hideLinks, requiredSectionRoles: requiredSectionRoles).sections
                : SectionsTreeModel.SearchSections(text, currentSectionId, Url, showLocalizedNames, hideLinks, requiredSectionRoles);

            // An empty result gets one placeholder entry with id 0 and the "nothing found" text,
            // so the client always receives at least one item.
            if (!sections.Any())
            {
                sections.Add(new SectionInTree()
                {
                    id = 0,
                    name = Resources.Localization.WeFoundNothing
                });
            }

            JsonResult data = new JsonResult { Data = sections, JsonRequestBehavior = JsonRequestBehavior.AllowGet, MaxJsonLength = int.MaxValue };
            return data;
        }

        public FileStreamResult DownloadSection(int? sectionId, bool includeSubTree)
        {
            // A null sectionId exports all services and names the file after the localized "all
            // services" text. Otherwise the section's short name is used, and if that lookup gives
            // null the file name starts with the dash.
            string section = sectionId != null ? tHdSection.Get(sectionId.Value, true)?.sHdSectionShort : Resources.Localization.AllServices;
            // File names end with the local time formatted as yyyyMMdd-HHmm.
            string fileName = section + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".xml";
            var result = new FileStreamResult(SectionsApi.Export(sectionId, includeSubTree), "application/xml") { FileDownloadName = fileName };
            return result;
        }

        public ActionResult NewFormField(string sectionIds, string excludeColumnIds)
        {
            // Gets the columns still available to the form editor, leaving out the given column
            // ids, and keeps the section id string on the model for the selector partial.
            SectionFormEditorModel sectionFormEditorModel = _sectionFormService.GetAvailibleColumns(sectionIds, excludeColumnIds);
            sectionFormEditorModel.SectionIds = sectionIds;

            return PartialView("~/Views/Section/FormEditor/_FieldSelector.cshtml", sectionFormEditorModel);
        }

        [HttpPost]
        public ActionResult CheckImport(HttpPostedFileBase file, int? parentSectionId)
        {
            // The upload is deserialized straight from the request stream; content that does not
            // fit MimerexConfigurationXmlModel makes Deserialize throw.
            XmlSerializer xs = new XmlSerializer(typeof(MimerexConfigurationXmlModel));
            MimerexConfigurationXmlModel exportXmlModel = (MimerexConfigurationXmlModel)xs.Deserialize(file.InputStream);

            // Validation runs against the chosen parent and the current person before anything is
            // imported, and the import command is offered only when the result is valid.
            ImportViewModel importResult = SectionsApi.ValidateBeforeImport(parentSectionId, exportXmlModel, PersonPrincipal.CurrentPersonId);
            importResult.BuildHtml(false);
            importResult.FileName = Path.GetFileName(file.FileName);
            if (importResult.Valid)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ImportSections);
            }
            // The parsed model is kept in session under a new GUID. The GUID goes out with the
            // view, so Import can fetch the same object without a second upload.
            importResult.XmlGuid = Guid.NewGuid().ToString();
            Session[importResult.XmlGuid] = exportXmlModel;
            importResult.ParentSectionId = parentSectionId;
            return View(importResult);
        }

        public JsonResult Import(int? parentSectionId, string xmlGuid)
        {
            // Reads the model stored by CheckImport; the as-cast gives null when the GUID is not
            // found in this session.
            MimerexConfigurationXmlModel configurationModel = Session[xmlGuid] as MimerexConfigurationXmlModel;
            // Performs the import, builds and logs the result, and returns only its HTML to the
            // client.
            ImportViewModel importResult = SectionsApi.Import(parentSectionId, configurationModel, PersonPrincipal.CurrentPersonId);
            importResult.BuildHtml(true);
            importResult.LogImport();
            return Json(importResult.HtmlInfo, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager, SolverTeam", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult GetSectionsNames(SectionsListModel model)
        {
            // Caching is turned off by both the attribute and the response header, so each
            // selection returns fresh names.
            Response.CacheControl = "no-cache";
            // GridType swaps in the grid class for the knowledge or news lists; any other value
            // keeps the grid bound from the form.
            if (model.GridType == "Knowledge")
            {
                model.SectionsGrid = new KnowledgeSectionsList();
            }

            if (model.GridType == "News")
            {
                model.SectionsGrid = new NewsHdSectionList();
            }

            // LoadSelected is called with the SectionsGrid key before SelectedKeyValues is read.
            model.SectionsGrid.LoadSelected("SectionsGrid");

            // Every selected key must parse as an integer; the names come back as one string in
            // the current person's locale, with top set to 3.
            string text = _sectionService.GetSectionNames(model.SectionsGrid.SelectedKeyValues.Select(int.Parse).ToList(), PersonPrincipal.CurrentPerson.LocaleId(), top: 3);


            List<string> sectionIdList = new List<string>();
            // When names were found, the selected keys are returned without the -1 marker; when
            // none were found, the list holds only -1.
            if (text != "")
            {
                sectionIdList = model.SectionsGrid.SelectedKeyValues.Where(k => k != "-1").ToList();
            } else
            {
                sectionIdList.Add("-1");
            }

            var data = new
            {
                sectionName = text,
                sectionIdList
            };

            return Json(data);
        }

        public ActionResult ExistsRelatedTicketRulesOutOfSubtree(int sectionId, bool includeSubTree)
        {
            // Returns true when the service reports at least one related ticket rule outside the
            // section's subtree, with includeSubTree passed through.
            bool ret = _sectionService.GetRelatedTicketRulesOutOfSectionSubtree(sectionId, includeSubTree).Any();

            return Json(ret, JsonRequestBehavior.AllowGet);
        }
    }
}

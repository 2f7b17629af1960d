/*
 * Serves the service-desk section administration screens: section lookups for rights suggestions,
 * section detail and JSON summaries, the notification editor, an icon library (upload, delete,
 * serve), and the editor for the new-ticket form. Data access goes through ConnectionScope.Get(),
 * disposed at the end of each using block. The writing actions, UploadIcon and DeleteIcon, begin a
 * transaction, run all their statements on it, and commit only once every step has finished. The
 * form-editor actions pass section ids, as strings, to sectionFormService and read defaults
 * through tHdSection static helpers, then hand the filled models to views.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.SessionState;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public partial class SectionController : Infrastructure.Controller
    {
        /// <summary>
        /// The "suggestion" type treats Query as free text to search, while "value" treats it as a
        /// list of section ids to resolve back into suggestion entries. Any other type gets a 400
        /// response.
        /// </summary>
        public JsonResult SuggestForRights(SuggestQueryModel model)
        {
            if (model.Type == "suggestion")
            {
                var result = new List<SuggestSectionModel>();
                var sections = tHdSection.SuggestForRights(model.Query);
                foreach (var item in sections)
                {
                    result.Add(item.GetSuggestModel(Url, true));
                }
                return Json(result);
            }
            else if (model.Type == "value")
            {
                var result = new List<SuggestSectionModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter is used as the separator, so "3,7"
                    // with delimiter "," yields ids 3 and 7. A piece that is not an integer makes
                    // int.Parse throw.
                    var idArray = model.Query.Split(model.Delimiter[0]);

                    using (var connection = ConnectionScope.Get())
                    {
                        foreach (var item in idArray)
                        {
                            var section = connection.Connection.Get<tHdSection>(int.Parse(item));
                            // An id with no matching row is skipped, so the result can be shorter
                            // than the id list.
                            if (section != null)
                            {
                                result.Add(section.GetSuggestModel(Url, true));
                            }
                        }
                    }
                }
                return Json(result);
            }
            throw new Infrastructure.CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized ticket type {model.Type}");
        }

        /// <summary>
        /// A missing section becomes a 404. AJAX callers get the modal partial, and plain
        /// navigation gets the full description page.
        /// </summary>
        public ActionResult Detail(int id)
        {
            var section = tHdSection.Get(id);

            if (section == null)
            {
                throw new Infrastructure.CustomHttpException(HttpStatusCode.NotFound);
            }

            if (IsAjaxRequest)
            {
                return PartialView("_DetailModal", section);
            }
            else
            {
                return View("DescriptionDetail", section);
            }
        }

        public ActionResult EditNotification(string notification)
        {
            // The notification arrives as a JSON string in the request, not as a bound model, so
            // it is deserialized here before rendering the editor.
            var javaScriptSerializer = new JavaScriptSerializer();
            var model = javaScriptSerializer.Deserialize<EditNotificationModel>(notification);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/message-template");
            return PartialView("~/Views/Section/_EditNotification.cshtml", model);
        }

        public JsonResult GetSectionById(int sectionId)
        {
            using (ConnectionScope.Get())
            {
                var section = tHdSection.Get(sectionId);
                // The display name comes from SectionsTreeModel.GetSectionName rather than from a
                // raw column, so the returned name matches the text shown in the section tree.
                var newName = Models.Sections.SectionsTreeModel.GetSectionName(section);
                var newDescription = section.mHdSectionDesc;
                var newKeywords = section.Keywords;
                var newColor = section.TileColorHexaString;
                var newIconId = section.LibraryIconId;
                // Reports whether the section is soft-deleted, meaning it has a removal date, so
                // the client can tell.
                var removed = section.dHdSectionRemoved.HasValue;

                return Json(new {
                    newName,
                    newDescription,
                    newKeywords,
                    newColor,
                    newIconId,
                    removed
                }, JsonRequestBehavior.AllowGet);
            }
        }

        public JsonResult GetTargetSectionDefaultTicketTemplate(int sectionId)
        {
            using (ConnectionScope.Get())
            {
                // Returns the default ticket template id of the given section, read inside its own
                // connection scope.
                var defaultForwardingTicketTemplateId = tHdSection.GetDefaultTicketTemplateId(sectionId);
                return Json(new { defaultForwardingTicketTemplateId }, JsonRequestBehavior.AllowGet); ;
            }
        }

        public ActionResult ChangeIcon()
        {
            var model = new SectionChangeIconModel();
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/icons");
            return PartialView("_ChangeIcon", model);
        }

        [HttpPost]
        public ActionResult UploadIcon()
        {
            // Every uploaded file in the request is processed, and all inserts and renames share
            // one transaction.
            var files = Request.Files;

            using (var connection = ConnectionScope.Get())
            {
                connection.BeginTransaction();

                for (int i = 0; i < files.Count; i++)
                {
                    var file = files[i];
                    var stream = file.InputStream;
                    // Path.GetFileName drops any directory part a client may send with the file
                    // name, leaving only the bare name to store.
                    var fileName = System.IO.Path.GetFileName(file.FileName);

                    // Checks for an existing icon with the same name before inserting. A non-null
                    // result later triggers a rename of the new row.
                    var icon = connection.Connection.QueryFirstOrDefault<LibraryIcon>(
                        "SELECT TOP 1 * FROM LibraryIcon WHERE Name=@FileName",
                        new { FileName = fileName },
                        connection.Transaction);

                    // Files with zero length are skipped without an insert.
                    if (file.ContentLength > 0)
                    {
                        if (stream != null)
                        {
                            int? newLibraryIconId;

                            // The insert runs on the legacy SqlClient connection and its
                            // transaction, and the same batch returns the new identity through
                            // SCOPE_IDENTITY. This lets the stream be bound directly as a
                            // VarBinary parameter.
                            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                                @"INSERT LibraryIcon(Name, Content) VALUES(@Name, @Content) 
                                        SELECT SCOPE_IDENTITY() AS id",
                                connection.LegacyConnection, connection.LegacyTransaction))
                            {
                                cmd.Parameters.AddWithValue("Name", fileName);
                                cmd.Parameters.Add("Content", System.Data.SqlDbType.VarBinary).Value = stream;
                                newLibraryIconId = Convert.ToInt32(cmd.ExecuteScalar());
                            }
                            if (icon != null && newLibraryIconId != null)
                            {
                                // Makes the name unique by appending the new id before the
                                // extension. For example, uploading "logo.png" when "logo.png"
                                // already exists, with new id 42, stores the new row as
                                // "logo-42.png".
                                var fileNameWithoutExtension =
                                    System.IO.Path.GetFileNameWithoutExtension(fileName) + "-"
                                    + newLibraryIconId.Value.ToString() + System.IO.Path.GetExtension(fileName);

                                connection.Connection.Query(@"UPDATE LibraryIcon SET Name=@NewName WHERE Id = @IconId",
                                    new { NewName = fileNameWithoutExtension, IconId = newLibraryIconId }, connection.Transaction);
                            }
                        }
                    }
                }

                // The commit happens after the loop, so the files are written together in one
                // transaction.
                connection.CommitTransaction();
            }

            // Returns a fresh icon picker, so the client sees the updated library after the
            // upload.
            var model = new SectionChangeIconModel();
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/icons");
            return PartialView("_ChangeIcon", model);
        }

        [HttpPost]
        public JsonResult DeleteIcon(int iconId)
        {
            // These strings are the protocol with the client script: "ok" means the icon was
            // deleted, and "service" means a live section still uses it.
            const string IconDeleted = "ok";
            const string IconIsReferenced = "service";

            using (var connection = ConnectionScope.Get())
            {
                connection.BeginTransaction();

                bool? iconIsSystem = connection.Connection.QueryFirstOrDefault<bool?>(
                    "SELECT TOP 1 SystemIcon FROM LibraryIcon WHERE Id=@iconId",
                    new { iconId = iconId },
                    connection.Transaction);

                // A null result means no row was found. Missing icons and system icons both end in
                // an exception rather than a JSON answer.
                if (!iconIsSystem.HasValue || iconIsSystem.Value)
                {
                    throw new InvalidOperationException("Non existing or system icon cannot be deleted.");
                }

                // Only sections that are not soft-deleted count as references. If one uses the
                // icon, the method returns "service" before any write and without committing.
                int? iconIsReferenced = connection.Connection.QueryFirstOrDefault<int?>(
                    "SELECT TOP 1 iHdSectionId FROM tHdSection WHERE dHdSectionRemoved IS NULL AND LibraryIconId = @iconId",
                    new { iconId = iconId },
                    connection.Transaction);

                if (iconIsReferenced.HasValue)
                {
                    return Json(new { response = IconIsReferenced }, JsonRequestBehavior.AllowGet);
                }

                // Removed sections that still point at the icon are switched to icon 1 in the same
                // batch, before the icon row is deleted, so no section keeps an id whose row no
                // longer exists.
                connection.Connection.Query(@"
                    UPDATE tHdSection SET LibraryIconId = 1 WHERE LibraryIconId = @iconId
                    DELETE LibraryIcon WHERE Id = @iconId", new { iconId = iconId }, connection.Transaction);

                connection.CommitTransaction();
            }

            return Json(new { response = IconDeleted }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The client caches each icon response for Int32.MaxValue seconds, and VaryByParam "*"
        /// keeps a separate entry for each Id. Read-only session state lets many icon requests run
        /// at once without waiting on the session lock.
        /// </summary>
        [OutputCache(Duration = Int32.MaxValue, VaryByParam = "*", Location = System.Web.UI.OutputCacheLocation.Client)]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult Icon(int Id)
        {
            using (var connection = ConnectionScope.Get())
            {
                var icon = connection.Connection.Get<LibraryIcon>(Id, connection.Transaction);

                if (icon != null)
                {
                    // The icon bytes are user uploads. This header sandboxes the response and
                    // blocks any resources it would load if it were opened directly.
                    Response.AddHeader("Content-Security-Policy", "default-src 'none'; sandbox");
                    // The bytes are returned as stored, with the generic "image" content type. An
                    // unknown Id falls through to a 404.
                    return new FileContentResult(icon.Content, "image");
                }
            }

            return new HttpNotFoundResult();
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult EditFieldsForNewTicketFormInit(int processId, int sectionId, string sectionsIds)
        {
            var formModel = new SectionFormEditorModel();

            var section = tHdSection.Get(sectionId, true);

            // A processId of -1 together with a real section means the section's own ticket type
            // should be used. For example, sectionId 5 whose TicketTypeId is 3 gives processId 3,
            // and the editor then loads data for "5".
            if (sectionId != 0 && processId == -1)
            {
                processId = section.TicketTypeId;
            }

            // Chooses the form data source: a single section when a process is known, otherwise
            // the comma-joined sectionsIds for bulk editing, otherwise the default column set.
            if (processId > 0)
            {
                formModel = sectionFormService.GetFormEditorData(sectionId.ToString());
            }
            else if (!string.IsNullOrEmpty(sectionsIds))
            {
                formModel = sectionFormService.GetFormEditorData(sectionsIds);
            }
            else
            {
                formModel = new SectionFormEditorModel() { ShowedColumns = sectionFormService.GetDefaultFormColumns().ToList() };
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/new-ticket-items");
            // A single section supplies its own default template and custom URL. The last
            // navigation argument is true when no custom new-ticket URL is set.
            if (sectionId > 0)
            {
                formModel.DefaultTicketTemplateId = tHdSection.GetDefaultTicketTemplateId(sectionId);
                formModel.CustomUrl = section.sHdSectionNewHdTicketUrl;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewFormEditorIndex, processId, string.IsNullOrEmpty(section.sHdSectionNewHdTicketUrl));
            }
            else
            {
                // Without a single section, the default template is worked out from the whole
                // sectionsIds list, and the navigation gets no process id.
                formModel.DefaultTicketTemplateId = tHdSection.GetDefaultTicketTemplateId(sectionsIds);
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewFormEditorIndex, null, true);
            }

            // The resolved ids are written back into the model, so the view posts them to
            // EditFieldsForNewTicketForm.
            formModel.SectionId = sectionId;
            formModel.TypeId = processId;
            formModel.SectionIds = sectionsIds;

            return View("~/Views/Section/FormEditor/FieldsForNewTicketForm.cshtml", formModel);
        }

        [HttpPost]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult EditFieldsForNewTicketForm(SectionFormEditorModel model)
        {
            // Only redirects back. A popup session returns to the empty popup page for the
            // section, and otherwise the browser goes to the section detail page.
            if (model.Popup)
            {
                return RedirectToAction("Index", "PopupEmpty", new { Id = model.SectionId });
            }

            return RedirectToAction("SectionDetail", "Section", new { id = model.SectionId });
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult NewFormField(int sectionId, string excludeColumnIds, bool isNameShown)
        {
            // Lists the columns that can still be added to the section's form. excludeColumnIds
            // names the fields already on it, and isNameShown is passed through unchanged.
            var formModel = sectionFormService.GetAvailibleColumns(sectionId.ToString(), excludeColumnIds, isNameShown);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/new-ticket-form-add-item");

            return PartialView("~/Views/Section/FormEditor/_FieldSelector.cshtml", formModel);
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult CreateNewFormField(int? id)
        {
            var model = new NewFieldEditModel();

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/new-ticket-form-new-item");

            // With an id, the action switches from creating a field to editing the stored one and
            // points help at the edit topic.
            if (id != null)
            {
                model = NewFieldEditModel.GetById(id.Value);

                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/new-ticket-form-edit-item");
            }

            // When no type name is set, the name of the item marked selected in TypeList is used.
            // This needs TypeList to contain a selected item, because FirstOrDefault returns null
            // when none is selected.
            if (string.IsNullOrEmpty(model.TypeName))
            {
                model.TypeName = model.TypeList.FirstOrDefault(x => x.Selected).Text;
            }

            return PartialView("~/Views/Section/FormEditor/_NewField.cshtml", model);
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult CreateNewCustomValueField()
        {
            // Returns the empty partial for one custom value row of a field. It needs no model.
            return PartialView("~/Views/Section/FormEditor/_CustomValueField.cshtml");
        }
    }
}

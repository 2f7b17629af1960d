/*
 * Serves section lookups, the icon library and the new-ticket form editor for the section
 * controller. JSON lookups feed suggestion boxes and editors with section data from the tHdSection
 * static helpers. Icon upload, delete and download work directly on the LibraryIcon and tHdSection
 * tables through a ConnectionScope. Writes are grouped in a transaction that is committed only at
 * the end. Both opening the icon dialog and uploading return the _ChangeIcon partial with a fresh
 * model, so the picker is redrawn after each upload.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Collections.Generic;
using AutoMapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Services;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.IO;
using System.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using System.Net;
using System.Web.UI;
using System.Web.SessionState;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Services.CommandServices;
using System.Web.Script.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public partial class SectionController : Infrastructure.Controller
    {
        /// <summary>
        /// Answers a suggestion control in one of two modes chosen by model.Type. "suggestion"
        /// searches sections by the typed text, and "value" turns ids that were already chosen back
        /// into display items. Any other type ends in a 400 error.
        /// </summary>
        public JsonResult SuggestForRights(SuggestQueryModel model)
        {
            if (model.Type == "suggestion")
            {
                List<SuggestSectionModel> result = new List<SuggestSectionModel>();
                var setcions = tHdSection.SuggestForRights(model.Query);
                foreach (var item in setcions)
                {
                    // Both branches build items the same way, from the controller's UrlHelper and
                    // true, so searched and resolved entries have the same shape.
                    result.Add(item.GetSuggestModel(this.Url, true));
                }
                return Json(result);
            }
            else if (model.Type == "value")
            {
                List<SuggestSectionModel> result = new List<SuggestSectionModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter splits the ids. For Query "3,7" and
                    // Delimiter "," this loads sections 3 and 7. Ids with no row are dropped by
                    // the null check rather than failing the request.
                    var items = model.Query.Split(model.Delimiter[0]);
                    // All lookups run inside one scope opened before the loop.
                    using (var scope = ConnectionScope.Get())
                    {
                        foreach (var item in items)
                        {
                            var section = scope.Connection.Get<tHdSection>(int.Parse(item));
                            if(section != null) result.Add(section.GetSuggestModel(this.Url, true));
                        }
                    }
                }
                return Json(result);
            }
            else throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized request type {0}", model.Type));
        }


        public ActionResult Detail(int id)
        {
            var section = tHdSection.Get(id, false);
            if (section == null) throw new CustomHttpException(HttpStatusCode.NotFound);

            // Ajax callers get the modal partial and full page requests get the DescriptionDetail
            // view. A missing section gives a 404 either way.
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
            JavaScriptSerializer ser = new JavaScriptSerializer();
            // The notification arrives as a JSON string and is only deserialized and rendered back
            // in the edit partial; nothing is saved here.
            var model = ser.Deserialize<EditNotificationModel>(notification);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/message-template");

            return PartialView("~/Views/Section/_EditNotification.cshtml", model);
        }


        public JsonResult GetSectionById(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var section = tHdSection.Get(sectionId, false); 
                // Name comes from SectionsTreeModel.GetSectionName rather than a raw column.
                // IsRemoved is true whenever a removal date is set.
                var parentSectionName =  Models.Sections.SectionsTreeModel.GetSectionName(section);
                var sectionDecription = section.mHdSectionDesc;
                var keywords = section.Keywords;
                var tileColorHexaString = section.TileColorHexaString;
                var libraryIconId = section.LibraryIconId;
                var isRemoved = section.dHdSectionRemoved != null;
                // AllowGet lets this JSON answer GET requests, which MVC refuses by default for
                // JsonResult.
                return Json(new { Name = parentSectionName, Description = sectionDecription, Keywords=keywords, ColorHexaString=tileColorHexaString, LibraryIconId=libraryIconId, IsRemoved = isRemoved }, JsonRequestBehavior.AllowGet);
            }
            
        }

        public JsonResult GetTargetSectionDefaultTicketTemplate(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Null when the section has no default template, so the client receives
                // sectionDefaultTemplateId as null.
                Int32? sectionDefaultTemplateId = tHdSection.GetDefaultTicketTemplateId(sectionId);
                return Json(new { sectionDefaultTemplateId = sectionDefaultTemplateId }, JsonRequestBehavior.AllowGet);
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
            // Every file in the request is stored, whatever form field it came from.
            HttpFileCollectionBase files = Request.Files;

            using (var scope = ConnectionScope.Get())
            {
                // Inserts and renames share one transaction. The commit is reached only after
                // every file in the loop has been handled.
                scope.BeginTransaction();
                for (int i = 0; i < files.Count; i++)
                {
                    HttpPostedFileBase file = files[i];
                    Stream fileContent = file.InputStream;
                    string fileName = Path.GetFileName(file.FileName);

                    // Checks before the insert whether the name is already used. This query and
                    // the insert both run inside the transaction.
                    var libIcon = scope.Connection.QueryFirstOrDefault<LibraryIcon>("SELECT TOP 1 * FROM LibraryIcon WHERE Name=@FileName", new { FileName = fileName }, transaction: scope.Transaction);
                    // Files with no content are skipped.
                    if (file.ContentLength > 0 && fileContent != null)
                    {           
                        int? libraryIconId;
                        // The insert uses a plain SqlCommand on the legacy connection and
                        // transaction, binding the stream directly as a VarBinary value.
                        // SCOPE_IDENTITY returns the id of the new row.
                        using (SqlCommand cmd = new SqlCommand("INSERT LibraryIcon(Name, Content) VALUES(@Name, @Content) SELECT SCOPE_IDENTITY() AS id", scope.LegacyConnection, scope.LegacyTransaction))
                        {
                            cmd.Parameters.AddWithValue("Name", fileName);
                            cmd.Parameters.Add("Content", SqlDbType.VarBinary).Value = fileContent;
                            libraryIconId = Convert.ToInt32(cmd.ExecuteScalar());
                        }
                        // On a name clash the upload is still stored, but it is renamed with its
                        // own id before the extension. For example, uploading logo.png when that
                        // name exists and getting id 42 stores the new row as logo-42.png.
                        if (libIcon!=null && libraryIconId.HasValue)
                        {
                            string newLibIconFilename = Path.GetFileNameWithoutExtension(fileName) + "-" + libraryIconId.Value.ToString() + Path.GetExtension(fileName);
                            var sqlMergeNewFullFileName = "UPDATE LibraryIcon SET Name=@NewName WHERE Id = @IconId";
                            scope.Connection.Query(sqlMergeNewFullFileName, new {  NewName = newLibIconFilename, IconId = libraryIconId }, transaction: scope.Transaction);
                        }                       
                    }
                }
                scope.CommitTransaction();
            }       

            // After an upload the picker is rebuilt exactly as ChangeIcon builds it.
            var model = new SectionChangeIconModel();

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/icons");
            return PartialView("_ChangeIcon", model);
        }


        [HttpPost]
        public JsonResult DeleteIcon(int iconId)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                // Null means there is no such icon, and true marks a system icon. Both cases throw
                // before anything is changed.
                bool? iconSystem = scope.Connection.QueryFirstOrDefault<bool?>("SELECT TOP 1 SystemIcon FROM LibraryIcon WHERE Id=@iconId", new { iconId = iconId }, transaction: scope.Transaction);
                if (iconSystem == null || iconSystem == true)
                    throw new InvalidOperationException("Non existing or system icon cannot be deleted.");               

                // An icon still used by a section that is not removed is kept. The client gets
                // result "service", and the open transaction is never committed.
                int? sectionId = scope.Connection.QueryFirstOrDefault<int?>("SELECT TOP 1 iHdSectionId FROM tHdSection WHERE dHdSectionRemoved IS NULL AND LibraryIconId = @iconId", new { iconId = iconId }, transaction: scope.Transaction);
                if (sectionId != null)
                    return Json(new { result = "service" }, JsonRequestBehavior.AllowGet);

                // At this point only removed sections can still point at the icon. They are moved
                // to icon id 1 in the same batch that deletes the row, so no section is left
                // referring to a deleted icon.
                scope.Connection.Query(
                   @"
                    UPDATE tHdSection SET LibraryIconId = 1 WHERE LibraryIconId = @iconId
                    DELETE LibraryIcon WHERE Id = @iconId", new { iconId = iconId }, transaction: scope.Transaction);
                scope.CommitTransaction();

                return Json(new { result = "ok" }, JsonRequestBehavior.AllowGet);
            }
        }


        /// <summary>
        /// Session is read-only here. Responses are cached on the client for Int32.MaxValue seconds
        /// and vary by every parameter, so each Id is cached separately.
        /// </summary>
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        [OutputCache(VaryByParam = "*", Duration = Int32.MaxValue, Location = OutputCacheLocation.Client)]
        public ActionResult Icon(int Id)
        {
            using (var scope = ConnectionScope.Get())
            {
                var icon = scope.Connection.Get<LibraryIcon>(Id, transaction: scope.Transaction);
                if (icon != null)
                {
                    // The policy header allows no resources and sandboxes the response when the
                    // stored bytes are opened directly. The content type sent is just "image".
                    Response.AddHeader("Content-Security-Policy", "default-src 'none'; sandbox");
                    return new FileContentResult(icon.Content, "image");
                }
                else
                    return new HttpNotFoundResult();
            }
        }


        #region FormEditor


        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult EditFieldsForNewTicketFormInit(int processId, int sectionId, string sectionsIds)
        {
            SectionNewTicketFormColumns model=null;
            var section = tHdSection.Get(sectionId, true);

            // A processId of -1 together with a real section means the process is taken from the
            // section's TicketTypeId.
            if (sectionId != 0 && processId == -1)
            {
                processId = section.TicketTypeId;
            }

            // Columns come from one of three sources. A known process uses the section's own form
            // fields. Otherwise a list of section ids merges several sections, and with neither
            // the default columns are used. Example: processId 0 with sectionsIds "4,9" goes to
            // GetMultiple.
            if (processId > 0)
            {
                model = SectionNewTicketFormColumns.GetFormFields(sectionId);
                
            }
            else  if (!string.IsNullOrEmpty(sectionsIds))
            {
                model = SectionNewTicketFormColumns.GetMultiple(sectionsIds);
            }
            else
            {
                model = new SectionNewTicketFormColumns() { ShowedColumns = SectionNewTicketFormColumns.GetDefaultColumns() };
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/new-ticket-items");

            // A single section also supplies the custom URL. The navigation commands receive the
            // process id and whether that URL is empty. Without a single section, the default
            // template is looked up from the id list instead.
            if (sectionId > 0)
            {
                model.DefaultTicketTemplateId = tHdSection.GetDefaultTicketTemplateId(sectionId);

                model.CustomUrl = section.sHdSectionNewHdTicketUrl;                     
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewFormEditorIndex, processId, string.IsNullOrEmpty(section.sHdSectionNewHdTicketUrl));
            }
            else
            {
                model.DefaultTicketTemplateId = tHdSection.GetDefaultTicketTemplateId(sectionsIds);
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewFormEditorIndex, null, true);
            }

            model.SectionId = sectionId;            
            model.TypeId = processId;
            model.SectionIds = sectionsIds;

            return View("~/Views/Section/FormEditor/FieldsForNewTicketForm.cshtml", model);
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        [HttpPost]
        public ActionResult EditFieldsForNewTicketForm(SectionNewTicketFormColumns model)
        {
            // Saves nothing itself. It only redirects to the popup page or to the section detail,
            // depending on Popup.
            if (model.Popup)
                return RedirectToAction("Index", "PopupEmpty", new { SectionId = model.SectionId });
            else
                return RedirectToAction("SectionDetail", "Section", new { Id = model.SectionId });
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult NewFormField(int sectionId, string excludeColumnIds, bool isNameShown)
        {
            // The selector model is built by GetAvailibleColumns from the section id, the excluded
            // column ids and the name flag.
            SectionNewTicketFormColumns model = SectionNewTicketFormColumns.GetAvailibleColumns(sectionId, excludeColumnIds, isNameShown);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/new-ticket-form-add-item");
            return PartialView("~/Views/Section/FormEditor/_FieldSelector.cshtml", model);
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult CreateNewFormField(int? id)
        {
            var model = new NewFieldEditModel();

            ViewBag.HelpUrl = Help.GetUrl( "list-of-windows/mimerex-webapp/administration/service-desk/service/detail/new-ticket-form-new-item" );
            // Without an id the dialog starts empty for a new field. With an id the stored field
            // is loaded and the help link switches to the edit page.
            if (id != null)
            {
                model = NewFieldEditModel.GetById(id.Value);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/new-ticket-form-edit-item");
            }

            // A field with no type name takes the text of the selected entry in TypeList.
            if (string.IsNullOrEmpty(model.TypeName))
                model.TypeName = model.TypeList.FirstOrDefault(x => x.Selected).Text;

            return PartialView("~/Views/Section/FormEditor/_NewField.cshtml", model);
        }

		[AccessAuthorize( Roles = "Administrator,SectionAdmin,SettingsManager" )]
		public ActionResult CreateNewCustomValueField()
		{
			// Returns only the custom value row partial; no model is passed.
			return PartialView("~/Views/Section/FormEditor/_CustomValueField.cshtml");
		}


		#endregion

	}
}

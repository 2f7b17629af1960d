/*
 * Serves the service desk admin screens that edit a section's new-ticket form and a few section
 * settings. A form field edit is checked, saved through the posted model, and answered either with
 * the rendered field wrapped in JSON or with the edit dialog re-rendered to show its errors. Text
 * blocks are rendered for editing, with embedded image references swapped for document URLs. The
 * whole form layout is saved as one JSON document through sectionFormService. The remaining
 * actions save a section's custom JavaScript, delete its stored mailbox tokens, report whether a
 * ticket name template exists, and turn off inheritance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;
using Newtonsoft.Json;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using System.Web;
using System.Net.Http;
using System.Security.Claims;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    public partial class SectionController : Infrastructure.Controller
    {
        [HttpPost]
        [AccessAuthorize(Roles =  "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult CreateOrUpdateNewFormField(NewFieldEditModel model)
        {
            // The column name must be non-empty and start with a letter. The IsNullOrEmpty check
            // runs first, so FirstOrDefault never sees an empty string. The error is keyed to
            // sTitle, so it appears beside the title input.
            if (string.IsNullOrEmpty(model.sColumn) || !Char.IsLetter(model.sColumn.FirstOrDefault()))
            {
                ModelState.AddModelError("sTitle", Resources.Localization.InvalidFormat);
            }

            if (model.ExistsTitle(model.sTitle))
            {
                ModelState.AddModelError("sTitle", Resources.Localization.TitleExists);
            }

            // Only fields of database type "user" need a role, which presumably limits the users
            // that can be picked.
            if (model.DbTypeName == "user")
            {
                if (!model.RoleId.HasValue)
                {
                    ModelState.AddModelError("RoleId", Resources.Localization.FillInThisField);
                }
            }

            if (ModelState.IsValid)
            {
                // This is read before CreateOrUpdate, so the response tells the client whether the
                // field was new as posted.
                bool isNew = model.IsNew;

                model.bUseColumnValue = model.TypeName == FieldTypes.Choice.ToString() && !model.IsBit;
                model.Type = model.DbTypeName;
                model.TypeName = tColumn.ColumnTypeToString(model.ColumnType);

                model.CreateOrUpdate(true);

                if (model.bUseColumnValue)
                {
                    List<NewFieldColumnValues> columnValues = NewFieldColumnValues.GetColumnValuesById(model.iColumnId).ToList();
                    // Stored values are rewritten only for flat lists of at most 100 entries. A
                    // list of 101 values, or one where any value has a ParentValue, is loaded but
                    // left unchanged.
                    if (columnValues.Count <= 100)
                    {
                        if (columnValues.All(x => !x.ParentValue.HasValue))
                        {
                            model.CreateOrUpdateColumnValues(columnValues);
                        }
                    }
                }

                ColumnModel column = ColumnModel.GetColumnFromNewField(model);
                string html = RenderPartialView("~/Views/Section/FormEditor/_Field.cshtml", column);
                // The dictionary is serialized to a string and that string is passed to Json, so
                // the client receives a JSON-encoded string and must parse it twice. isNew arrives
                // as "true" or "false".
                Dictionary<string, string> result = new Dictionary<string, string> { { "passed", "true" }, { "isNew", isNew.ToString().ToLower() }, { "html", html } };
                var javaScriptSerializer = new JavaScriptSerializer();
                string jsonResult = javaScriptSerializer.Serialize(result);
                return this.Json(jsonResult);
            }
            // On failure, the dialog's list of values is rebuilt from the posted string.
            // TypeNameHandling.None keeps any $type entries in that string from choosing the
            // classes that get created.
            model.ColumnValues = JsonConvert.DeserializeObject<List<NewFieldColumnValues>>(model.ColumnValuesString,
                new JsonSerializerSettings {TypeNameHandling = TypeNameHandling.None});
            // A zero iColumnId marks a field that has not been saved yet, so the dialog links to
            // the new-item help page instead of the edit page.
            ViewBag.HelpUrl = model.iColumnId == 0 ? 
                Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/new-ticket-form-new-item") : 
                Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/new-ticket-form-edit-item");
            return PartialView("~/Views/Section/FormEditor/_NewField.cshtml", model);
        }

        [HttpPost]
        [ValidateInput(false)]
        public ActionResult CreateOrUpdateTextBlockField(int textBlockId, string sectionIds, string htmlText, Guid guid)
        {
            var newTextBlockField = new EditFormTextBlock();

            // A textBlockId of zero starts a blank block that carries only the upload id and the
            // text, with null text turned into "". Otherwise id, section and order are copied from
            // the stored block.
            if (textBlockId != 0)
            {
                var textBlock = this.textBlockRepository.GetById(textBlockId);
                newTextBlockField.UniqueUploadId = guid;
                newTextBlockField.id = textBlock.id;
                newTextBlockField.SectionId = textBlock.SectionId;
                newTextBlockField.Order = textBlock.Order;

                var urlHelper = new System.Web.Mvc.UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
                // Each tuple pairs a document id (Item1) with the text found in the HTML (Item2).
                // Every occurrence of that text is replaced with the Document/Get URL for that id.
                // For example, a tuple (42, x) turns each x into the URL routed with Id=42.
                var result = Infrastructure.AttachmentHelper.GetCIDsFromHtml(htmlText, false);
                newTextBlockField.TextHtml = htmlText;
                foreach (var res in result)
                {
                    var routeValues = new RouteValueDictionary();
                    routeValues.Add("Id", res.Item1);
                    newTextBlockField.TextHtml = newTextBlockField.TextHtml.Replace(res.Item2, Infrastructure.UrlHelperExtensions.DefaultAction(urlHelper, "Get", "Document", routeValues));
                }
            }
            else
            {
                newTextBlockField.UniqueUploadId = guid;
                newTextBlockField.TextHtml = htmlText ?? "";
            }
            return PartialView("~/Views/Section/FormEditor/_EditTextBlockField.cshtml", newTextBlockField);
        }

        [HttpPost]
        [ValidateInput(false)]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult SaveFieldsForNewTicketForm(string fields)
        {
            // The whole form layout arrives as one JSON string; each item names its type ($type: a
            // field, text block or subsection), which the service writes back by its kind.
            var selectedSection = JsonConvert.DeserializeObject<SectionFormEditorModel>(fields, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
            // The deserialized layout is handed over whole. This action does no validation of its
            // own.
            this.sectionFormService.UpdateNewTicketForm(selectedSection);
            return this.Json(new { success = "ok" }, JsonRequestBehavior.AllowGet);
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult CanBeColumnEdited(int columnId, string sectionsIds)
        {
            // The flag comes straight from NewFieldEditModel.CanBeEdited for the given column and
            // comma-free-form section id string.
            return this.Json(new { result = NewFieldEditModel.CanBeEdited(columnId, sectionsIds) }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult SetDefaultTicketTemplate(int defaultTemplateId)
        {
            // Nothing is saved here. The model carries only the chosen template id, so the dialog
            // can preselect it.
            var model = new SectionEditModel();
            model.DefaultTicketTemplateId = defaultTemplateId;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/select-template");
            return PartialView("~/Views/Section/FormEditor/_SetDefaultTicketTemplate.cshtml", model);
        }

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandSDCustomAppsorAdvancedWorkflow)]
        public ActionResult Javascript(int sectionId)
        {
            var model = SectionJavascriptModel.Get(sectionId);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/javascript");
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.CodeEditor);

            return View("~/Views/Section/FormEditor/Javascript.cshtml", model);
        }

        [HttpPost]
        [OverrideAuthorization]
        [ValidateInput(false)]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandSDCustomAppsorAdvancedWorkflow)]
        public ActionResult Javascript(int id, int sectionId, string code)
        {
            var model = new SectionJavascriptModel
            {
                id = id,
                Javascript = code,
                SectionId = sectionId
            };
            // The script is saved only for a positive section id. Otherwise the posted id is
            // echoed back unchanged.
            if (model.SectionId > 0)
            {
                model.id = model.Execute();
            }

            return Json(model.id);
        }

        [HttpPost]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public async Task<ActionResult> LogoutFromMailbox(int sectionId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Every token row for the section is deleted in one statement, inside the scope's
                // transaction.
                await scope.Connection.ExecuteAsync("DELETE FROM HdSectionEwsTokens where HdSectionId=@sectionId", new { sectionId }, scope.Transaction);
            }
            return new EmptyResult();
        }

        public ActionResult IsTicketNameTemplate(int sectionId)
        {
            // True only when the section has a non-empty ticket name template.
            var isTicketNameTemplate = !string.IsNullOrEmpty(Ticket.GetTicketNameTemplate(sectionId));
            return this.Json(new { result = isTicketNameTemplate }, JsonRequestBehavior.AllowGet);
        }

        [OverrideAuthorization]
        [AccessAuthorize(Roles =  "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult DisableInheritance(int sectionId)
        {
            // The true argument is passed on to Section.DisableInheritance. The action returns an
            // empty response whatever happens inside the call.
            Section.DisableInheritance(sectionId, true);

            return new EmptyResult();
        }
    }
}

/*
 * Controller actions behind a section's form editor and related settings. One action creates or
 * updates a custom form field and returns its rendered HTML as JSON. Others save the new-ticket
 * form layout for one or several sections, check whether a column may be edited, show or save a
 * section's JavaScript, remove stored mailbox tokens, and report whether a ticket name template
 * exists. Posted models or JSON strings are handed to model methods that persist them, and results
 * go back either as JSON or as partial views for redisplay.
 */
#region using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Threading.Tasks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Newtonsoft.Json;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;

#endregion

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public partial class SectionController : Infrastructure.Controller
    {
        [HttpPost]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult CreateOrUpdateNewFormField(NewFieldEditModel model)
        {
            // The column name must begin with a letter; a null or empty sColumn gives '\0' from
            // FirstOrDefault, which fails the check, and the error is recorded under sTitle.
            if (!Char.IsLetter((model.sColumn ?? string.Empty).FirstOrDefault()))
            {
                ModelState.AddModelError(nameof(model.sTitle), Localization.InvalidFormat);
            }
            if (model.ExistsTitle(model.sTitle))
            {
                ModelState.AddModelError(nameof(model.sTitle), Localization.TitleExists);
            }

            if (ModelState.IsValid)
            {
                // Read before the save so the response reports whether the field was new as it was
                // posted.
                var isNew = model.IsNew;
                // Only Choice fields that are not bit fields keep their options as a list of
                // column values.
                model.bUseColumnValue = model.TypeName == FieldTypes.Choice.ToString() && !model.IsBit;
                model.CreateOrUpdate(true);

                if (model.bUseColumnValue)
                {
                    var columnValues = NewFieldColumnValues.GetColumnValuesById(model.iColumnId).ToList();
                    // Options are copied only when there are at most 100 of them and none has a
                    // parent value, so a list of 101 options, or one with a nested option, is left
                    // untouched.
                    if (columnValues.Count <= 100)
                    {
                        if (columnValues.All(x => !x.ParentValue.HasValue))
                        {
                            model.CreateOrUpdateColumnValues(columnValues);
                        }
                    }
                }

                var column = Column.GetColumnFromNewField(model);
                var html = RenderPartialView("~/Views/Section/FormEditor/_Field.cshtml", column);

                var javaScriptSerializer = new JavaScriptSerializer();
                // The dictionary is serialized to a string first and that string is passed to
                // Json, so the client receives a JSON-encoded string holding a JSON object; isNew
                // becomes "true" or "false".
                var serializedResult = javaScriptSerializer.Serialize(new Dictionary<string, string>
                {
                    { "passed", "true" },
                    { "isNew", isNew.ToString().ToLower() },
                    { "html", html }
                });

                return Json(serializedResult);
            }

            // When validation fails, the options are rebuilt from the posted string so the form
            // can show them again; TypeNameHandling.None keeps type hints in the JSON from
            // choosing the created types.
            model.ColumnValues = JsonConvert.DeserializeObject<List<NewFieldColumnValues>>(model.ColumnValuesString, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None });

            // An iColumnId of 0 marks a new item, which links to a different help page than
            // editing does.
            ViewBag.HelpUrl = model.iColumnId == 0 ? Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/new-ticket-form-new-item") : Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/new-ticket-form-edit-item");

            return PartialView("~/Views/Section/FormEditor/_NewField.cshtml", model);
        }

        [HttpPost]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult SaveFieldsForNewTicketForm(string fields)
        {
            var serializer = new JavaScriptSerializer();

            var model = serializer.Deserialize<SectionNewTicketFormColumns>(fields);
            
            // A positive SectionId takes precedence, and SectionIds is used only otherwise; if
            // neither is set nothing is saved, yet "ok" is still returned.
            if (model.SectionId > 0)
            {
                model.UpdateNewTicketFormColumns();
            }
            else if (!string.IsNullOrEmpty(model.SectionIds))
            {
                model.UpdateNewTicketFormColumnsMultiple();
            }
            return Json(new { result = "ok" }, JsonRequestBehavior.AllowGet);

        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult CanBeColumnEdited(int columnId, string sectionsIds)
        {
            return Json(new { canBeEdited = NewFieldEditModel.CanBeEdited(columnId, sectionsIds) }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult SetDefaultTicketTemplate(int defaultTemplateId)
        {
            // Only the template id is set, so the dialog opens with it already selected.
            var model = new SectionEditModel();
            model.DefaultTicketTemplateId = defaultTemplateId;
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/select-template");
            return PartialView("~/Views/Section/FormEditor/_SetDefaultTicketTemplate.cshtml", model);
        }

        /// <summary>
        /// OverrideAuthorization drops authorization filters from wider scopes, so only this
        /// attribute, with its module requirement, applies.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandSDCustomApps)]
        public ActionResult Javascript(int sectionId)
        {
            var model = SectionJavascriptModel.Get(sectionId);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/javascript");
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.Javascript);
            return View("~/Views/Section/FormEditor/Javascript.cshtml", model);
        }

        /// <summary>
        /// Input validation is off so script text with markup can be posted. Nothing is saved
        /// unless SectionId is positive, and in that case the id sent in is returned unchanged.
        /// </summary>
        [HttpPost]
        [OverrideAuthorization]
        [ValidateInput(false)]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandSDCustomApps)]
        public ActionResult Javascript(int id, int sectionId, string code)
        {
            var model = new SectionJavascriptModel { id = id, Javascript = code, SectionId = sectionId };

            if (model.SectionId > 0)
            {
                // Execute returns the id of the stored script, and that id is sent back to the
                // client.
                model.id = model.Execute();
            }

            return Json(model.id);
        }

        [HttpPost]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public async Task<ActionResult> LogoutFromMailbox(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Deletes every stored token row for the section inside the scope's transaction;
                // the caller gets an empty response either way.
                await scope.Connection.ExecuteAsync("DELETE FROM HdSectionEwsTokens where HdSectionId=@sectionId", new { sectionId }, scope.Transaction);
            }
            return new EmptyResult();
        }

        public ActionResult IsTicketNameTemplate(int sectionId)
        {
            // An empty or null template counts as no template.
            var haveTemplate = !string.IsNullOrEmpty(Mimerex.API.SD.Ticket.GetTicketNameTemplate(sectionId));
            
            return Json(new { haveTemplate }, JsonRequestBehavior.AllowGet);
        }
    }
}

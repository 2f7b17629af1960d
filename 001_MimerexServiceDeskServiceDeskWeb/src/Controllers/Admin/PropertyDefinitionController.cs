/*
 * An MVC controller for administering property definitions in the asset management area. GET
 * actions build a model object from the PropertyDefinitions model classes, turn it into a view
 * model, and set ViewBag navigation commands and a help URL before rendering a view or partial
 * view. POST actions convert the submitted view model back into a model with GetFromViewModel,
 * validate where needed, save, and redirect either to this controller's Index or to the PopupEmpty
 * controller when the form was opened as a popup. The injected service handles name-uniqueness
 * checks, deletion, backup-name lookup and property-kind suggestions, and model classes handle the
 * rest. Two suggest endpoints answer autocomplete requests: "suggestion" mode searches by query
 * text and caps results at 50, while "value" mode turns delimited ids back into display items.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Every action in the controller inherits this role list and module requirement; how they are
    /// enforced is decided inside AccessAuthorizeAttribute.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, AssetAdministrator, SettingsManager", RequiredModules = Infrastructure.Attributes.AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class PropertyDefinitionController : Infrastructure.Controller
    {
        /// <summary>
        /// The only injected dependency; the Edit POST, Delete, GetBackUpName and
        /// SuggestPropertyKind use it.
        /// </summary>
        private readonly Service.AM.IPropertyDefinitionService propertyDefinitionService;

        /// <summary>
        /// Hands the property-definition site id and the admin app id to the base controller.
        /// </summary>
        public PropertyDefinitionController(Service.AM.IPropertyDefinitionService propertyDefinitionService) : base(Models.SiteIds.PropertyDefinition, Models.AppIds.Admin)
        {
            this.propertyDefinitionService = propertyDefinitionService;
        }

        /// <summary>
        /// Ids of zero or below return an empty result instead of an error. The navigation commands
        /// receive a JSON-serialized PropertyDefinitionsHelper carrying the kind id, the system
        /// flag and Multiselect=false. ShowEditProperties is false only for Relationship data
        /// types, so those pages get a command set without property editing.
        /// </summary>
        public ActionResult Index(int id)
        {
            if (id > 0)
            {
                var propertyDefinition = new Models.Admin.PropertyDefinitions.PropertyDefinitionDetailModel().Get(id);
                ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(
                    Models.Commands.CommandsForPage.PropertyDefinitionsIndex,
                    new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                        new Models.Commands.PropertyDefinitionsHelper() { KindId = propertyDefinition.KindId, Multiselect = false, System = propertyDefinition.IsSystem, ShowEditProperties = propertyDefinition.KindDataType != API.Common.Model.Database.KindDataType.KindDataTypeIdEnum.Relationship }));
                ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/property-definitions/detail");
                return View("~/Views/Admin/PropertyDefinition/Index.cshtml", propertyDefinition.GetViewModel());
            }
            return new EmptyResult();
        }

        /// <summary>
        /// Same id guard and detail model as Index, but renders only the partial detail view, with
        /// no navigation or help URL.
        /// </summary>
        public ActionResult Detail(int id)
        {
            if (id > 0)
            {
                var propertyDefinition = new Models.Admin.PropertyDefinitions.PropertyDefinitionDetailModel().Get(id);

                return PartialView("~/Views/Admin/PropertyDefinition/_Detail.cshtml", propertyDefinition.GetViewModel());
            }
            return new EmptyResult();
        }

        /// <summary>
        /// A null id means a new definition, which is why the help URL switches between the edit
        /// page and the create page. Definitions of the Relationship data type are refused with 403
        /// Forbidden before any view is built.
        /// </summary>
        public ActionResult Edit(int? id)
        {
            var propertyDefinition = new Models.Admin.PropertyDefinitions.PropertyDefinitionEditModel().Get(id);
            if (propertyDefinition.DataTypeId == (int)API.Common.Model.Database.KindDataType.KindDataTypeIdEnum.Relationship)
            {
                throw new Infrastructure.CustomHttpException(HttpStatusCode.Forbidden, string.Format(Resources.Localization.CannotBeEdited));
            }
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = (id != null) ? Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/property-definitions/detail/edit") : Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/property-definitions/create-property");
            return View("~/Views/Admin/PropertyDefinition/Edit.cshtml", propertyDefinition.GetViewModel());
        }

        [HttpPost]
        public ActionResult Edit(ViewModels.Admin.PropertyDefinitionEditViewModel model)
        {
            // The help URL is set before validation because a failed POST renders the Edit view
            // again and needs it.
            ViewBag.HelpUrl = (model.Id != null) ? Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/property-definitions/detail/edit") : Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/property-definitions/create-property");

            Models.Admin.PropertyDefinitions.PropertyDefinitionEditModel inputModel = Models.Admin.PropertyDefinitions.PropertyDefinitionEditModel.GetFromViewModel(model);

            // A new definition has a null Id, so the uniqueness check receives 0 for it. Every
            // check below runs even after an earlier one fails, so several errors can pile up on
            // "Name" at once.
            if (propertyDefinitionService.NameOfPropertyAlreadyExists(inputModel.Id.GetValueOrDefault(), inputModel.Name))
            {
                ModelState.AddModelError("Name", Resources.Localization.PropertyWithThisNameAlreadyExists);
            }
            if (string.IsNullOrEmpty(inputModel.Name))
            {
                ModelState.AddModelError("Name", Resources.Localization.FieldIsMandatory2);
            }
            // For a null name, ?. makes the length null and the comparison false, so only the
            // mandatory-field error fires. A 256-character name adds the max-length message,
            // formatted with an empty first argument and 255.
            if (inputModel.Name?.Length > 255)
            {
                ModelState.AddModelError("Name", string.Format(Resources.Localization.StringMaxLength, string.Empty, 255));
            }
            // OldDataTypeId holds the type before editing. Only the two Number/Date conversions
            // are blocked here; every other change, or no change, passes.
            if (model.OldDataTypeId == (int)API.Common.Model.Database.KindDataType.KindDataTypeIdEnum.Number && model.DataTypeId == (int)API.Common.Model.Database.KindDataType.KindDataTypeIdEnum.Date)
            {
                ModelState.AddModelError("DataTypeId", Resources.Localization.NumberDataTypeCannotBeConvertedToDate);
            }
            if (model.OldDataTypeId == (int)API.Common.Model.Database.KindDataType.KindDataTypeIdEnum.Date && model.DataTypeId == (int)API.Common.Model.Database.KindDataType.KindDataTypeIdEnum.Number)
            {
                ModelState.AddModelError("DataTypeId", Resources.Localization.DateDataTypeCannotBeConvertedToNumber);
            }
            if (ModelState.IsValid)
            {
                // CreateOrUpdate returns the id of the saved definition, which both redirects
                // below carry.
                int id = inputModel.CreateOrUpdate();
                if (model.Popup)
                {
                    // The popup path goes to PopupEmpty with fixed grid and type names as extra
                    // route values, instead of opening the definition's Index page.
                    return RedirectToAction("Index", "PopupEmpty", new
                    {
                        id,
                        gridObjectName = "gridHelper",
                        typeName = "propertysuggest"
                    });
                }
                else
                {
                    return RedirectToAction("Index", "PropertyDefinition", new { id });
                }
            }
            else
            {
                ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.OnlySubmitOk);
                // The data type list is rebuilt from the input model so the dropdown can be
                // rendered again next to the submitted values and their errors.
                model.AllDataTypes = inputModel.GetDataTypesList();
                return View("~/Views/Admin/PropertyDefinition/Edit.cshtml", model);
            }
        }

        [HttpPost]
        public JsonResult Delete(IEnumerable<int> idsToDelete)
        {
            // An empty id list leaves success at true.
            bool success = true;
            foreach (var id in idsToDelete)
            {
                // success stays true only when every Delete call returns true; all ids are
                // attempted even after one returns false.
                success &= this.propertyDefinitionService.Delete(id);
            }
            return Json(new { success });
        }

        /// <summary>
        /// The value-list model is built straight from the id, without Index's id guard.
        /// </summary>
        public ActionResult ValueList(int id)
        {
            var propertyDefinition = new Models.Admin.PropertyDefinitions.PropertyDefinitionValueListModel(id);
            var model = propertyDefinition.GetViewModel();
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/property-definitions/detail/value-list");
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.OnlySubmitOk);
            return View("~/Views/Admin/PropertyDefinition/ValueList.cshtml", model);
        }

        [HttpPost]
        public ActionResult ValueList(ViewModels.Admin.PropertyDefinitionValueListViewModel model)
        {
            // Unlike Edit, no validation runs; the list is updated and the user is redirected
            // using the KindId carried in the posted model.
            Models.Admin.PropertyDefinitions.PropertyDefinitionValueListModel inputModel = Models.Admin.PropertyDefinitions.PropertyDefinitionValueListModel.GetFromViewModel(model);

            inputModel.UpdateValueList();
            if (model.Popup)
            {
                // The popup redirect passes only the id, without the grid and type names that the
                // Edit popup sends.
                return RedirectToAction("Index", "PopupEmpty", new { id = model.KindId });
            }

            return RedirectToAction("Index", "PropertyDefinition", new { id = model.KindId });
        }

        public ActionResult ValueCheck(int id)
        {
            // Same pattern as ValueList, for the definition's value-check settings.
            var propertyDefinition = new Models.Admin.PropertyDefinitions.PropertyDefinitionValueCheckModel(id);
            var model = propertyDefinition.GetViewModel();
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/property-definitions/detail/value-check");
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.OnlySubmitOk);
            return View("~/Views/Admin/PropertyDefinition/ValueCheck.cshtml", model);
        }

        [HttpPost]
        public ActionResult ValueCheck(ViewModels.Admin.PropertyDefinitionValueCheckViewModel model)
        {
            // Saves without validation and redirects on KindId, with the same popup branch as
            // ValueList.
            Models.Admin.PropertyDefinitions.PropertyDefinitionValueCheckModel inputModel = Models.Admin.PropertyDefinitions.PropertyDefinitionValueCheckModel.GetFromViewModel(model);

            inputModel.UpdateValueCheck();
            if (model.Popup)
            {
                return RedirectToAction("Index", "PopupEmpty", new { id = model.KindId });
            }

            return RedirectToAction("Index", "PropertyDefinition", new { id = model.KindId });
        }

        public ActionResult Security(int id)
        {
            // Security uses its own PropertySecurity command set instead of OnlySubmitOk.
            var propertyDefinition = new Models.Admin.PropertyDefinitions.PropertyDefinitionSecurityModel(id);
            var model = propertyDefinition.GetViewModel();
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/property-definitions/detail/security");
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.PropertySecurity);
            return View("~/Views/Admin/PropertyDefinition/Security.cshtml", model);
        }

        /// <summary>
        /// Loads one security right, identified by the kind and the right id, into a partial view
        /// meant to be embedded in the Security page.
        /// </summary>
        public ActionResult EditSecurityRight(int kindId, int kindRightId)
        {
            var propertyDefinitionSecurity = new Models.Admin.PropertyDefinitions.EditPropertyDefinitionSecurityModel(kindId, kindRightId);
            var model = propertyDefinitionSecurity.GetViewModel();
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/property-definitions/detail/security/permission");
            return PartialView("~/Views/Admin/PropertyDefinition/_Security.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditSecurityRight(ViewModels.Admin.EditPropertyDefinitionSecurityViewModel model)
        {
            // ClassId and RoleId are both required; each missing one adds its own field error.
            if (!model.ClassId.HasValue)
            {
                ModelState.AddModelError("ClassId", Resources.Localization.FillInThisField);
            }
            if (!model.RoleId.HasValue)
            {
                ModelState.AddModelError("RoleId", Resources.Localization.FillInThisField);
            }
            if (ModelState.IsValid)
            {
                Models.Admin.PropertyDefinitions.EditPropertyDefinitionSecurityModel inputModel = Models.Admin.PropertyDefinitions.EditPropertyDefinitionSecurityModel.GetFromViewModel(model);

                inputModel.CreateOrUpdate();
                // Success returns the JSON value 1 rather than markup. A failure returns the
                // partial again with its errors, so the caller has to tell the two responses
                // apart.
                return Json(1);
            }
            else
            {
                ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/property-definitions/detail/security/permission");
                ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.PropertySecurity);
                return PartialView("~/Views/Admin/PropertyDefinition/_Security.cshtml", model);
            }
        }

        [HttpPost]
        public ActionResult DeleteSecurityRights(IEnumerable<int> ids)
        {
            // A parameterless model is created just to run the bulk delete; the JSON value 1 is
            // returned no matter what Delete does.
            var propertyDefinitionSecurity = new Models.Admin.PropertyDefinitions.EditPropertyDefinitionSecurityModel();
            propertyDefinitionSecurity.Delete(ids);
            return Json(1);
        }

        [HttpGet]
        public ActionResult GetBackUpName(int kindId)
        {
            // AllowGet is required because ASP.NET MVC refuses to return JSON to GET requests by
            // default.
            return Json(propertyDefinitionService.GetBackUpName(kindId), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Renders the class selector partial for the given kind.
        /// </summary>
        public ActionResult PropertyDefinitionClasses(int kindId)
        {
            var model = new Models.Admin.PropertyDefinitions.PropertyDefinitionClasses(kindId);
            return PartialView("~/Views/Admin/PropertyDefinition/_ClassSelector.cshtml", model);
        }

        [HttpPost]
        public JsonResult SuggestClassForPropertyDefinition(Models.Nodes.SuggestClassModel model, int kindId)
        {
            // Rows come back as dynamic objects, and the id is read as lowercase "id". Take(50)
            // limits the list to the first 50 matches.
            if (model.Type == "suggestion")
            {
                var classSuggestions = Models.Database.tblDict.GetClassesForPropertyDefinition(kindId, model.Query)
                    .Take(50)
                    .Select((dynamic d) => new Models.Database.tblDict.SuggestDictModel()
                    {
                        Id = d.id,
                        Name = d.Name,
                        IconId = d.IconId
                    }).ToList();
                return Json(classSuggestions);
            }
            if (model.Type == "value")
            {
                // Splits on the first character of Delimiter, so "3;7" with ";" gives "3" and "7".
                // When Query is null, ?. skips the Split call and its argument, so Delimiter is
                // not read, and the loop is then skipped by the emptiness check.
                var ids = model.Query?.Split(new char[] { model.Delimiter[0] });
                var specificClassSuggestions = new List<Models.Database.tblDict.SuggestDictModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    foreach (var id in ids)
                    {
                        // int.Parse throws FormatException on a non-numeric part. Ids whose lookup
                        // returns null are dropped silently.
                        dynamic specificClass = Models.Database.tblDict.GetSpecificClassSuggestion(int.Parse(id));
                        if (specificClass != null)
                        {
                            specificClassSuggestions.Add(new Models.Database.tblDict.SuggestDictModel()
                            {
                                Id = specificClass.Id,
                                Name = specificClass.Name,
                                IconId = specificClass.IconId
                            });
                        }
                    }
                }

                return Json(specificClassSuggestions);
            }

            // Any Type other than "suggestion" or "value" ends in 400 Bad Request.
            throw new Infrastructure.CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", (object)model.Type));
        }

        [HttpPost]
        public JsonResult SuggestPropertyKind(Models.Nodes.SuggestClassModel model, bool thisPropertyValue = false, bool excludeUserName = false)
        {
            // When thisPropertyValue is set, this pseudo-entry with a null Id and the localized
            // "this property" name can be offered alongside real kinds.
            var thisPropertyModel = new ViewModels.Admin.SuggestPropertyKindModel();
            if (thisPropertyValue)
            {
                thisPropertyModel = new ViewModels.Admin.SuggestPropertyKindModel()
                {
                    Id = null,
                    Name = Resources.Localization.ThisProperty
                };
            }

            if (model.Type == "suggestion")
            {
                // With excludeUserName set, only rows whose Flags is zero or null remain. The
                // filter is applied before Take(50), so excluded rows do not use up the limit.
                var classSuggestions = this.propertyDefinitionService.SuggestPropertyKinds(model.Query).Where((dynamic d) => excludeUserName ? ((int?)d.Flags).GetValueOrDefault() == 0 : true);
                var kindSuggestions = new List<ViewModels.Admin.SuggestPropertyKindModel>();
                if (thisPropertyValue)
                {
                    // The pseudo-entry goes first, so the list can hold up to 51 items.
                    kindSuggestions.Add(thisPropertyModel);
                }

                foreach (var d in classSuggestions.Take(50))
                {
                    kindSuggestions.Add(new ViewModels.Admin.SuggestPropertyKindModel()
                    {
                        Id = d.id,
                        Name = d.Name
                    });
                }

                return Json(kindSuggestions);
            }
            if (model.Type == "value")
            {
                // Same delimiter handling as SuggestClassForPropertyDefinition.
                var ids = model.Query?.Split(new char[] { model.Delimiter[0] });
                var specificClassSuggestions = new List<ViewModels.Admin.SuggestPropertyKindModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    foreach (var id in ids)
                    {
                        var intId = int.Parse(id);
                        // Id 0 maps to the pseudo-entry only when thisPropertyValue is set. A 0
                        // without that flag, or any negative id, is skipped. For example, "0,12"
                        // with the flag gives the pseudo-entry followed by kind 12.
                        if (intId == 0 && thisPropertyValue)
                        {
                            specificClassSuggestions.Add(thisPropertyModel);
                        }
                        else if (intId > 0)
                        {
                            // Positive ids are resolved through the service. Unknown ids return
                            // null and are dropped, so the result can be shorter than the id list.
                            API.Common.Model.Database.tblKind specificKind = this.propertyDefinitionService.GetById(intId);
                            if (specificKind != null)
                            {
                                specificClassSuggestions.Add(new ViewModels.Admin.SuggestPropertyKindModel()
                                {
                                    Id = specificKind.intKindId,
                                    Name = specificKind.txtName
                                });
                            }
                        }
                    }
                }
                return Json(specificClassSuggestions);
            }

            // Other Type values are rejected exactly as in the class suggestion endpoint.
            throw new Infrastructure.CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", (object)model.Type));
        }
    }
}

/*
 * An MVC controller for the administration pages of saved data queries, all working through one
 * DataQueryService instance created with the controller. The actions cover browsing a query
 * (Index, Detail), creating and editing one (Edit, Create), managing which roles and persons may
 * see it (Permissions, AddPermission, DeletePermission), and running its SQL (Query, Execute,
 * Result). The class-level attribute admits Administrators and Settings Managers. Query and Result
 * replace that rule through OverrideAuthorization: Query admits Administrators only, and Result
 * admits any user with the required modules. Result then limits each user to the queries the
 * service returns for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using Mimerex.API.Common;
using Mimerex.Apps.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Newtonsoft.Json;
using Localization = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class DataQueryController : Infrastructure.Controller
    {
        /// <summary>
        /// Assigned once in the constructor, so every action of a request shares this service.
        /// </summary>
        private readonly IDataQueryService dataQueryService;

        public DataQueryController()
            : base(SiteIds.DataQuery, AppIds.Admin)
        {
            dataQueryService = new DataQueryService();
        }

        /// <summary>
        /// The POST pair of AddPermission writes the chosen roles and persons and returns an empty
        /// response body; the GET overload below renders the dialog that posts here.
        /// </summary>
        [HttpPost]
        public ActionResult AddPermission(int id, IEnumerable<int> roleIds, IEnumerable<int> personIds)
        {
            dataQueryService.AddPermission(id, roleIds, personIds);
            return new EmptyResult();
        }

        public ActionResult AddPermission(int id)
        {
            var model = new DataQueryAddPermissionModel(id);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/data-queries/data-query/permissions/add");

            return PartialView("~/Views/Admin/DataQuery/_AddPermission.cshtml", model);
        }

        /// <summary>
        /// Mirrors AddPermission and likewise returns an empty response, so the caller must refresh
        /// any list itself.
        /// </summary>
        [HttpPost]
        public ActionResult DeletePermission(int id, IEnumerable<int> roleIds, IEnumerable<int> personIds)
        {
            dataQueryService.DeletePermission(id, roleIds, personIds);
            return new EmptyResult();
        }

        public ActionResult Detail(int id)
        {
            var model = DataQueryDetailViewModel.LoadModel(id);
            // A loaded model whose Exists flag is false is treated the same as no model, so both
            // end in a not-found exception.
            if (model == null || !model.Exists)
            {
                throw new EntityNotFoundException(id);
            }

            return PartialView("~/Views/Admin/DataQuery/_Detail.cshtml", model);
        }

        /// <summary>
        /// With no id this renders a blank form for a new query; with an id the stored query is
        /// loaded and a missing one raises not-found.
        /// </summary>
        public ActionResult Edit(int? id)
        {
            var model = new EditDataQueryViewModel();

            if (id.HasValue)
            {
                // GetById returns a separate instance that replaces the blank model, so the null
                // check must test the returned value.
                model = model.GetById(id.Value);
                if (model == null)
                {
                    throw new EntityNotFoundException(id.Value);
                }

                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/data-queries/data-query/edit");
            }
            else
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/data-queries/new");
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

            return View("~/Views/Admin/DataQuery/Edit.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(EditDataQueryViewModel model)
        {
            // Name errors are checked in order and only the first failing rule adds a message. For
            // example, a 300-character name reports the length error and never queries the
            // service.
            if (string.IsNullOrEmpty(model.Name))
            {
                ModelState.AddModelError("Name", Localization.FillInThisField);
            }

            // An empty or too long name skips the uniqueness lookup.
            else if (model.Name?.Length > 255)
            {
                ModelState.AddModelError("Name", string.Format(Localization.StringMaxLength, Localization.Name, 255));
            }
            else if (dataQueryService.IsNameAlreadyUsed(model.Id, model.Name))
            {
                ModelState.AddModelError("Name", Localization.DataQueryNameExists);
            }

            // On any error the form is shown again with popup and navigation flags restored, so
            // the view keeps the same layout as the first render.
            if (!ModelState.IsValid)
            {
                ViewBag.isPopup = model.IsPopup;
                ViewBag.NoNav = true;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                return View("~/Views/Admin/DataQuery/Edit.cshtml", model);
            }

            // CreateOrUpdate runs on the converted entity, and its id is read afterwards for the
            // redirect, so a newly created query redirects to its own new id.
            var dbModel = model.ToDbModel();
            dataQueryService.CreateOrUpdate(dbModel);

            // Popup editing redirects to a PopupEmpty page that receives the id and a "dataQuery"
            // marker instead of the query's Index page.
            if (model.IsPopup)
            {
                return RedirectToAction("Index", "PopupEmpty", new { id = dbModel.id, popup = "dataQuery" });
            }

            return RedirectToAction("Index", "DataQuery", new { id = dbModel.id });
        }

        [HttpPost]
        public ActionResult Create(string example)
        {
            var model = new EditDataQueryViewModel();
            model.LoadDefaults(example);

            int newId = dataQueryService.CreateExample(model.ToDbModel());

            // Returns the id of the newly created example query; DenyGet rejects the JSON for GET
            // requests.
            return Json(new { success = true, data = newId }, JsonRequestBehavior.DenyGet);
        }

        public ActionResult Execute(int id, string code)
        {
            var model = new DataQueryQueryViewModel().LoadModel(id, code);
            if (model == null)
            {
                throw new EntityNotFoundException(id);
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/data-queries/data-query/query/execute");
            return View("~/Views/Admin/DataQuery/Execute.cshtml", model);
        }

        public ActionResult Index(int id)
        {
            var model = DataQueryDetailViewModel.LoadModel(id);
            if (model == null || !model.Exists)
            {
                throw new EntityNotFoundException(id);
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.DataQueriesIndex,
                new DataQueriesHelper { SelectedCount = 1, QueryId = id, Enabled = model.IsEnabled, ShowNew = false });
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/data-queries/data-query");

            return PartialView("~/Views/Admin/DataQuery/Index.cshtml", model);
        }

        public ActionResult Permissions(int id)
        {
            var model = new DataQueryPermissionsViewModel(id);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/data-queries/data-query/permissions");
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.DataQueryPermissions);

            return View("~/Views/Admin/DataQuery/Permissions.cshtml", model);
        }

        /// <summary>
        /// OverrideAuthorization drops the class-level roles, so Settings Managers cannot open the
        /// SQL editor.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult Query(int id)
        {
            // When the SaaS_HideSettings property is set, this refuses access with 403 regardless
            // of role.
            if (DbProperty.SaaS_HideSettings)
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDenied, id));
            }

            var model = new DataQueryQueryViewModel().LoadModel(id, null);
            if (model == null)
            {
                throw new EntityNotFoundException(id);
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/data-queries/data-query/query");
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.CodeEditor, true);

            return View("~/Views/Admin/DataQuery/Query.cshtml", model);
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        [ValidateAntiForgeryToken]
        [ValidateInput(false)]
        public ActionResult Query(int id, string code)
        {
            if (DbProperty.SaaS_HideSettings)
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDenied, id));
            }

            var model = new DataQueryQueryViewModel
            {
                Id = id,
                SqlQuery = code
            };

            // Execute returns warnings and not positioned errors, so each warning is placed at row
            // 1, column 1 of the editor.
            var warnings = model.Execute();

            var result = new List<CompilationModel>();
            if (warnings.Any())
            {
                result.AddRange(warnings.Select(warning => new CompilationModel
                {
                    Row = 1,
                    Column = 1,
                    FullText = warning.ErrorMessage,
                    Text = warning.ErrorMessage
                }));
            }

            // The list is serialized to a string first, so the client receives data as a JSON
            // string that it must parse again.
            return Json(new { data = JsonConvert.SerializeObject(result) });
        }

        /// <param name="id">Saved query identificator. If undefined / null / zero, show the last query if exists; otherwise not found.</param>
        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult Result(int? id, int customId = 0)
        {
            const string ProfileKey = "DataQuery_LastSeen";
            // Switches the app context from Admin to SD for this page.
            AppId = AppIds.SD;

            var queries = dataQueryService.GetQueriesForUser(PersonPrincipal.CurrentPersonId);
            var newId = id;
            // When id names a hidden query in the user's list, it is used as is and no fallback,
            // navigation or last-seen update happens.
            if (!queries.Any(x => x.id == id && x.Hidden))
            {
                // A null id also enters this branch, because no query id equals null. The fallback
                // order is the requested id, then the last-seen id stored in the user profile,
                // then the first query in the list. For example, with id 5 not in the list and a
                // stored 7 that is, query 7 is shown.
                if (newId == 0 || !queries.Any(x => x.id == newId))
                {
                    newId = ProfileValue.Get(PersonPrincipal.CurrentPersonId, ProfileKey, useCache: false)?.IntValue ?? 0;
                    if (newId == 0 || !queries.Any(x => x.id == newId))
                    {
                        newId = queries.FirstOrDefault()?.id ?? 0;
                    }
                }

                if (newId != 0)
                {
                    ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.DataQueryResult, newId, queries);
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/data-queries");

                    // Stores the chosen id so that a later visit without a valid id reopens the
                    // same query.
                    ProfileValue.InsertOrUpdate(PersonPrincipal.CurrentPersonId, ProfileKey, null, newId);
                }
            }

            var dataQuery = queries.FirstOrDefault(x => x.id == newId);
            // The direct load by id is reached only when newId matches nothing in the user's list,
            // for example when the list is empty; it is open only to administrators and settings
            // managers.
            if (dataQuery == null && id != null && (PersonPrincipal.CurrentPerson.IsAdmin() || PersonPrincipal.CurrentPerson.IsSettingsManager()))
            {
                dataQuery = dataQueryService.GetById(id.Value);
            }

            if (dataQuery == null)
            {
                // Uses 403 and not 404, so a user cannot tell a missing query from one without
                // permission.
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDenied, id));
            }

            var model = new DataQueryResultViewModel(dataQuery, customId);
            return View("~/Views/Admin/DataQuery/Result.cshtml", model);
        }
    }
}

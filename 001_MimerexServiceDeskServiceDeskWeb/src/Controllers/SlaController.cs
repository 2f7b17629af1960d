/*
 * MVC controller for service-level agreements (SLAs). It serves detail pages, JSON suggestion
 * lists for pickers, default and calculated SLA lookups, the create/edit form with its validation,
 * and remove-and-replace or recover of SLAs. Reads and writes all go through static tSla methods
 * and the SlaDetailsModel, SlaEditModel and ReplaceSlaModel types. The three Suggest actions share
 * one protocol: a "suggestion" request searches by free text, and a "value" request turns a
 * delimited list of ids back into picker items. Any other request type ends in a 400 error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// Every action needs the SD module. Admin actions further down also add a role check with
    /// their own AccessAuthorize attribute.
    /// </summary>
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class SlaController : Infrastructure.Controller
    {
        /// <summary>
        /// Passes the site and application ids for this controller to the base
        /// Infrastructure.Controller.
        /// </summary>
        public SlaController() : base(SiteIds.Slas, AppIds.Admin)
        {
        }

        public ActionResult Detail(int id)
        {
            // A missing SLA gives a 404 rather than a null model. AJAX callers get the modal
            // partial, and other callers get the full page.
            tSla sla = tSla.Get(id);

            if (sla == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            if (IsAjaxRequest)
            {
                return PartialView("_DetailModal", sla);
            }
            return View(sla);
        }

        /// <summary>
        /// Json is called without JsonRequestBehavior.AllowGet, so MVC returns these results only
        /// for non-GET requests. The search is limited to what tSla.SuggestAsync returns for the
        /// current person, optionally including includeRequesterId.
        /// </summary>
        public async Task<JsonResult> Suggest(SuggestQueryModel model, int? includeRequesterId, CancellationToken cancellationToken)
        {
            // The linked source is cancelled when either the request token fires or the client
            // disconnects, so the async search stops early in both cases.
            CancellationTokenSource combinedCancelToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);

            //ilekim - suggestion
            if (model.Type == "suggestion")
            {
                List<SuggestSlaModel> suggests = new List<SuggestSlaModel>();
                IEnumerable<tSla> items = await tSla.SuggestAsync(PersonPrincipal.CurrentPersonId, model.Query, includeRequesterId, combinedCancelToken.Token);
                foreach (tSla item in items)
                {
                    suggests.Add(item.GetSuggestModel());
                }

                return Json(suggests);
            }
            //ukon - nacteni hodnoty
            if (model.Type == "value")
            {
                //z editovatelneho textboxu parsujeme pocet cislem a jen ty prenasime k zpracovani
                List<SuggestSlaModel> suggests = new List<SuggestSlaModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter is used as the separator. For example,
                    // Query "3,abc,7" with delimiter "," yields ids 3 and 7. "abc" fails TryParse
                    // and is skipped, and any id with no SLA is dropped silently.
                    var values = model.Query.Split(new[] { model.Delimiter[0] });
                    foreach (string value in values)
                    {
                        tSla item = null;
                        int id = 0;
                        if (int.TryParse(value, out id))
                        {
                            item = tSla.Get(id);
                            if (item != null)
                            {
                                suggests.Add(item.GetSuggestModel());
                            }
                        }
                    }
                }
                return Json(suggests);
            }
            // Reached for any Type other than "suggestion" or "value", including null.
            throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized request type {0}", model.Type));
        }

        /// <summary>
        /// Same protocol as Suggest. Here the suggestion branch passes the raw selectedIds string
        /// and the query to tSla.SuggestAllAsync instead of the current person. The value branch is
        /// identical to Suggest's.
        /// </summary>
        public async Task<JsonResult> SuggestAll(string selectedIds, SuggestQueryModel model, CancellationToken cancellationToken)
        {
            CancellationTokenSource combinedCancelToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);

            //ilekim - suggestion
            if (model.Type == "suggestion")
            {
                List<SuggestSlaModel> suggests = new List<SuggestSlaModel>();
                IEnumerable<tSla> items = await tSla.SuggestAllAsync(selectedIds, model?.Query, combinedCancelToken.Token);
                foreach (tSla item in items)
                {
                    suggests.Add(item.GetSuggestModel());
                }

                return Json(suggests);
            }
            //ukon - nacteni hodnoty
            if (model.Type == "value")
            {
                //z editovatelneho textboxu parsujeme pocet cislem a jen ty prenasime k zpracovani
                List<SuggestSlaModel> suggests = new List<SuggestSlaModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    var values = model.Query.Split(new[] { model.Delimiter[0] });
                    foreach (string value in values)
                    {
                        tSla item = null;
                        int id = 0;
                        if (int.TryParse(value, out id))
                        {
                            item = tSla.Get(id);
                            if (item != null)
                            {
                                suggests.Add(item.GetSuggestModel());
                            }
                        }
                    }
                }
                return Json(suggests);
            }
            throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized request type {0}", model.Type));
        }

        /// <summary>
        /// Read-only session state keeps this action from holding the session lock while it runs.
        /// </summary>
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public async Task<JsonResult> SuggestPersonSection(SuggestQueryModel model, int? personId, int? sectionId, CancellationToken cancellationToken)
        {
            CancellationTokenSource combinedCancelToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);

            if (model.Type == "suggestion")
            {
                // Both ids are needed for a search. If either is missing, the JSON body is null,
                // not an empty list.
                if (personId.HasValue && sectionId.HasValue)
                {
                    List<SuggestSlaModel> suggests = new List<SuggestSlaModel>();
                    IEnumerable<tSla> items = await tSla.SuggestPersonSectionAsync(personId.Value, sectionId.Value, model.Query, combinedCancelToken.Token);
                    foreach (tSla item in items)
                    {
                        suggests.Add(item.GetSuggestModel());
                    }
                    return Json(suggests);
                }
                return Json(null);
            }
            if (model.Type == "value")
            {
                //z editovatelneho textboxu parsujeme pocet cislem a jen ty prenasime k zpracovani
                List<SuggestSlaModel> suggests = new List<SuggestSlaModel>();
                // Unlike the suggestion branch, this branch also needs both ids to be positive.
                // Otherwise it returns an empty list.
                if (sectionId.HasValue && sectionId.Value > 0 && personId.HasValue && personId.Value > 0 && !string.IsNullOrEmpty(model.Query))
                {
                    var values = model.Query.Split(new[] { model.Delimiter[0] });
                    foreach (string value in values)
                    {
                        tSla item = null;
                        int slaId = 0;
                        if (int.TryParse(value, out slaId))
                        {
                            item = tSla.Get(slaId);
                            // An id is kept only if the SLA exists and tPerson.HasSla confirms it
                            // for this person and section. Ids outside that set disappear from the
                            // returned value.
                            if (item != null && tPerson.HasSla(personId.Value, sectionId.Value, slaId))
                            {
                                suggests.Add(item.GetSuggestModel());
                            }
                        }
                    }
                }
                return Json(suggests);
            }
            throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized request type {0}", model.Type));
        }

        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public JsonResult GetDefaultSla(int personId, int sectionId, int? currentSlaId)
        {
            // A missing currentSlaId is sent as 0.
            tSla sla = tSla.GetDefaultSla(personId, sectionId, currentSlaId.HasValue ? currentSlaId.Value : 0);
            // The client gets an empty object when there is no default, or {SlaId: n} otherwise.
            // AllowGet lets this be fetched with GET.
            return Json(sla == null ? (object)new { } : new { SlaId = sla.iSlaId }, JsonRequestBehavior.AllowGet);
        }

        public JsonResult SlaCalculator(int personId, int sectionId, int? impactColumnValueId, int? urgencyColumnValueId)
        {
            tSla sla = null;
            // A zero person or section skips the lookup. The same happens, without an explicit
            // branch, when impact/urgency is off for the section.
            if (personId == 0 || sectionId == 0)
            {
                sla = null;
            }
            else if (tSla.IsImpactOrUrgencyOn(sectionId))
            {
                // A missing impact or urgency value falls back to tColumn.ImpactUrgencyDefault, so
                // the calculator always receives two ids.
                sla = tSla.SlaCalculator(personId, sectionId, impactColumnValueId.GetValueOrDefault(tColumn.ImpactUrgencyDefault), urgencyColumnValueId.GetValueOrDefault(tColumn.ImpactUrgencyDefault));
            }

            // Unlike GetDefaultSla, "no SLA" is returned as JSON null here, not as an empty
            // object.
            return Json(sla == null ? null : new { SlaId = sla.iSlaId }, JsonRequestBehavior.AllowGet);
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult Index(int slaId)
        {
            var model = SlaDetailsModel.Get(slaId);
            // The removal date is passed so the command bar can reflect whether the SLA is
            // removed.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SlaIndex, slaId, model.dSlaRemoved);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail");
            return View("~/Views/Sla/Index.cshtml", model);
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult Create()
        {
            // Id 0 loads an empty model. Create reuses the Edit view, and the POST Edit handles
            // both new and existing SLAs.
            var model = SlaEditModel.Get(0);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/create_sla");
            return View("Edit", model);
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult Edit(int slaId)
        {
            var model = SlaEditModel.Get(slaId);
            // The two checkboxes are not stored separately. They are derived from whether the
            // reaction and deadline hours have values.
            if (model.nSlaReactionHours.HasValue)
            {
                model.slaReaction = true;
            }
            else
            {
                model.slaReaction = false;
            }
            if (model.nSlaDeadlineHours.HasValue)
            {
                model.slaDeadline = true;
            }
            else
            {
                model.slaDeadline = false;
            }
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail/edit");
            return View(model);
        }

        [HttpPost]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(SlaEditModel model, bool isPopup)
        {
            // hasError collects every failing check, so all field errors are shown together
            // instead of stopping at the first one.
            bool hasError = !ModelState.IsValid;

            model.customCols.ValidateValues(ControllerContext.HttpContext, "customCols");

            if (!string.IsNullOrEmpty(model.customCols.InvalidFormat))
            {
                // InvalidFormat holds name;value pairs, and only the even-index entries are used
                // as field names. For example, "a;x;b;y" marks a and b. With "a;x;" the length is
                // 3, so only a is marked.
                string[] args = model.customCols.InvalidFormat.Split(';');
                for (var i = 0; i < args.Length - 1; i += 2)
                {
                    string errorPropertyName = args[i];
                    if (args[i].Contains("_Suggest"))
                    {
                        // Drops the last eight characters, so "col5_Suggest" becomes "col5" and
                        // the error attaches to the base field.
                        errorPropertyName = args[i].Substring(0, args[i].Length - 8);   //Removing "_Suggest" from the end of the propertyname.
                    }
                    ModelState.AddModelError(errorPropertyName, Resources.Localization.InvalidValue);
                }
                hasError = true;
                ModelState.AddModelError("", Resources.Localization.InvalidFormat);
            }

            // Hours are required only when their checkbox is ticked. A negative value is rejected
            // with a separate message.
            if (model.slaReaction && !model.nSlaReactionHours.HasValue)
            {
                ModelState.AddModelError("nSlaReactionHours", Resources.Localization.FillInThisField);
                hasError = true;
            }
            else if (model.slaReaction && model.nSlaReactionHours.HasValue && model.nSlaReactionHours < 0)
            {
                ModelState.AddModelError("nSlaReactionHours", Resources.Localization.EnterPositiveNumericValue);
                hasError = true;
            }

            if (model.slaDeadline && !model.nSlaDeadlineHours.HasValue)
            {
                ModelState.AddModelError("nSlaDeadlineHours", Resources.Localization.FillInThisField);
                hasError = true;
            }
            else if (model.slaDeadline && model.nSlaDeadlineHours.HasValue && model.nSlaDeadlineHours < 0)
            {
                ModelState.AddModelError("nSlaDeadlineHours", Resources.Localization.EnterPositiveNumericValue);
                hasError = true;
            }
            // Opening hours are required in every case.
            if (!model.liOpeningHoursId.HasValue)
            {
                ModelState.AddModelError("liOpeningHoursId", Resources.Localization.SelectOpeningHours);
                hasError = true;
            }

            try
            {
                if (!hasError)
                {
                    // When a checkbox is off, its hours are cleared before saving, so a stale
                    // number in the form is not stored.
                    if (!model.slaReaction)
                    {
                        model.nSlaReactionHours = null;
                    }
                    if (!model.slaDeadline)
                    {
                        model.nSlaDeadlineHours = null;
                        // Pause is also reset when there is no deadline, so it is never saved
                        // without one.
                        model.Pause = false;
                    }

                    // Custom column values are fetched into the model right before the save, with
                    // ModelState passed along. A FormatException from either call is handled
                    // below.
                    model.customCols.FetchValues(ControllerContext.HttpContext, "customCols", ModelState);
                    tSla.CreateOrUpdate(model);
                }
            }
            catch (FormatException e)
            {
                // For this specific message only hasError is set, and no further model error is
                // added here.
                if (e.Message.Equals(CustomColumns.ModelErrorException))
                {
                    hasError = true;
                }
                else
                {
                    // Any other format error is attached to the whole form.
                    ModelState.AddModelError(string.Empty, e);
                    hasError = true;
                }
            }

            // On error the form is shown again with the posted values. The help link depends on
            // whether iSlaId is 0 (create) or not (edit).
            if (hasError)
            {
                ViewBag.isPopup = isPopup;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                ViewBag.HelpUrl = model.iSlaId == 0 ? Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/create_sla") : Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail/edit");
                ViewBag.NoNav = true;
                return View("~/Views/Sla/Edit.cshtml", model);
            }
            // The redirect uses model.iSlaId as it stands after CreateOrUpdate. Popup edits go to
            // the PopupEmpty page with reportType "sla".
            if (isPopup)
            {
                return RedirectToAction("Index", "PopupEmpty", new { id = model.iSlaId, reportType = "sla" });
            }
            return RedirectToAction("Index", "Sla", new { slaId = model.iSlaId });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult Recover(string slaIds, bool isDetail)
        {
            // RemoveAndReplace makes the same call with true and a replacement id. Here it passes
            // false and 0.
            tSla.RemoveOrRecover(slaIds, false, 0);
            if (isDetail)
            {
                int id;
                // slaIds parses as an int only when it holds a single id. A list such as "3,7"
                // fails and falls back to the list page.
                if (int.TryParse(slaIds, out id))
                {
                    return RedirectToAction("Index", "Sla", new { slaId = id });
                }
                return RedirectToAction("Index", "Slas");
            }
            return RedirectToAction("Index", "Slas");
        }

        /// <summary>
        /// The GET overload returns the replace dialog for the given ids. The POST overload below
        /// performs the removal.
        /// </summary>
        [Require("multiSelect")]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult RemoveAndReplace(string slaIds, bool isDetail, bool multiSelect = true)
        {
            ReplaceSlaModel model = new ReplaceSlaModel(slaIds);
            ViewBag.isDetail = isDetail;
            return PartialView("~/Views/Sla/_ReplaceSla.cshtml", model);
        }

        [HttpPost]
        [Require("ModelSlaId")]
        [ValidateAntiForgeryToken]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult RemoveAndReplace(ReplaceSlaModel model, bool isDetail)
        {
            try
            {
                // An empty id list skips the call but still reports success.
                if (!string.IsNullOrEmpty(model.SlaIds))
                {
                    tSla.RemoveOrRecover(model.SlaIds, true, model.ModelSlaId);
                }
                // The literal 1 is the success signal returned to the dialog's caller.
                return Json(1);
            }
            catch (Exception e)
            {
                // Any exception is shown in the dialog by rendering the same partial again with
                // its message.
                ModelState.AddModelError("", e.Message);
                return PartialView("~/Views/Sla/_ReplaceSla.cshtml", model);
            }
        }
    }
}

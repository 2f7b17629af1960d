/*
 * Serves the admin pages and JSON endpoints for SLA records: detail views, autocomplete
 * suggestions, default and calculated SLA lookups, and create, edit, remove-with-replacement and
 * recover actions. Read paths call static tSla lookups and wrap the results in SuggestSlaModel
 * lists or anonymous { Id } objects for JSON. Each async suggestion action links the request's
 * cancellation token with the client-disconnect token and passes the result to the tSla lookup.
 * Editing is a two-step flow: Create or the GET Edit fills an SlaEditModel and sets navigation and
 * help data in ViewBag; the POST Edit validates the model, clears disabled fields, saves through
 * tSla.CreateOrUpdate and redirects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.SessionState;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
  /// <summary>
  /// Every action here needs the SD module combination; the admin actions further down also declare
  /// their own AccessAuthorize with a Roles list.
  /// </summary>
  [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
  public class SlaController : Infrastructure.Controller
  {
    public SlaController() : base(SiteIds.Slas, AppIds.Admin) { }

    /// <summary>
    /// Returns 404 when the SLA does not exist; AJAX callers get the modal partial and other
    /// callers get the full page.
    /// </summary>
    public ActionResult Detail(int id)
    {
      var sla = tSla.Get(id);
      if (sla == null)
      {
        throw new CustomHttpException(HttpStatusCode.NotFound);
      }
      else if (this.IsAjaxRequest)
      {
        return this.PartialView("_DetailModal", sla);
      }
      else
      {
        return this.View(sla);
      }
    }

    /// <summary>
    /// For Type "suggestion" it searches for the current person by the typed query, optionally
    /// including a requester. For Type "value" it turns a delimited id list back into entries:
    /// Query "3,7,x" with Delimiter "," loads ids 3 and 7, skips "x" because TryParse fails, and
    /// drops ids that Get cannot find. Any other Type gives 400.
    /// </summary>
    public async Task<JsonResult> Suggest(SuggestQueryModel model, int? includeRequesterId, CancellationToken cancellationToken)
    {
      // The linked source is cancelled when either the request token or the client-disconnect
      // token fires.
      var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.Response.ClientDisconnectedToken);
      switch (model.Type)
      {
        case "suggestion":
          var suggests = new List<SuggestSlaModel>();
          foreach (var suggestItem in await tSla.SuggestAsync(PersonPrincipal.CurrentPersonId, model.Query, includeRequesterId, cancellationTokenSource.Token))
          {
            suggests.Add(suggestItem.GetSuggestModel());
          }
          return this.Json(suggests);
        case "value":
          var valueSuggests = new List<SuggestSlaModel>();
          if (!string.IsNullOrEmpty(model.Query))
          {
            // Only the first character of Delimiter is used as the separator.
            foreach (var valueId in model.Query.Split(model.Delimiter[0]))
            {
              tSla suggestValue = null;
              int id = 0;
              if (int.TryParse(valueId, out id))
              {
                suggestValue = tSla.Get(id);
                if (suggestValue != null)
                {
                  valueSuggests.Add(suggestValue.GetSuggestModel());
                }
              }
            }
          }
          return this.Json(valueSuggests);
      }
      throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
    }

    /// <summary>
    /// Same two modes as Suggest, but the search is not tied to the current person; selectedIds is
    /// passed unchanged to SuggestAllAsync.
    /// </summary>
    public async Task<JsonResult> SuggestAll(string selectedIds, SuggestQueryModel model, CancellationToken cancellationToken)
    {
      var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.Response.ClientDisconnectedToken);
      switch (model.Type)
      {
        case "suggestion":
          var suggests = new List<SuggestSlaModel>();
          foreach (var suggestItem in await tSla.SuggestAllAsync(selectedIds, model?.Query, cancellationTokenSource.Token))
          {
            suggests.Add(suggestItem.GetSuggestModel());
          }
          return this.Json(suggests);
        case "value":
          var valueSuggests = new List<SuggestSlaModel>();
          if (!string.IsNullOrEmpty(model.Query))
          {
            foreach (var valueId in model.Query.Split(model.Delimiter[0]))
            {
              tSla suggestValue = null;
              int id = 0;
              if (int.TryParse(valueId, out id))
              {
                suggestValue = tSla.Get(id);
                if (suggestValue != null)
                {
                  valueSuggests.Add(suggestValue.GetSuggestModel());
                }
              }
            }
          }
          return this.Json(valueSuggests);
      }
      throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
    }

    /// <summary>
    /// The session is read-only for this action. Suggestions are limited to a person and a section,
    /// and ids resolved in value mode must also belong to that pair.
    /// </summary>
    [ActionSessionState(SessionStateBehavior.ReadOnly)]
    public async Task<JsonResult> SuggestPersonSection(SuggestQueryModel model, int? personId, int? sectionId, CancellationToken cancellationToken)
    {
      var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.Response.ClientDisconnectedToken);
      switch (model.Type)
      {
        case "suggestion":
          // Without a section the response is JSON null rather than an empty list.
          if (sectionId.HasValue)
          {
            var suggests = new List<SuggestSlaModel>();
            foreach (var suggestPerson in await tSla.SuggestPersonSectionAsync(personId, sectionId.Value, model.Query, cancellationTokenSource.Token))
            {
              suggests.Add(suggestPerson.GetSuggestModel());
            }
            return this.Json(suggests);
          }
          return this.Json(null);
        case "value":
          var valueSuggests = new List<SuggestSlaModel>();
          // Value mode needs a positive section id, a positive person id and a query. If any is
          // missing it returns an empty array, e.g. when personId is null.
          if (sectionId.HasValue && sectionId.Value > 0 && personId.HasValue && personId.Value > 0 && !string.IsNullOrEmpty(model.Query))
          {
            foreach (var valueId in model.Query.Split(model.Delimiter[0]))
            {
              tSla suggestValue = null;
              int id = 0;
              if (int.TryParse(valueId, out id))
              {
                suggestValue = tSla.Get(id);
                // An id that exists but fails tPerson.HasSla for this person and section is
                // silently left out.
                if (suggestValue != null && tPerson.HasSla(personId.Value, sectionId.Value, id))
                {
                  valueSuggests.Add(suggestValue.GetSuggestModel());
                }
              }
            }
          }
          return this.Json(valueSuggests);
      }
      throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
    }

    /// <summary>
    /// Returns {} when there is no default and { Id } otherwise. AllowGet lets the browser fetch it
    /// with GET.
    /// </summary>
    [ActionSessionState(SessionStateBehavior.ReadOnly)]
    public JsonResult GetDefaultSla(int personId, int sectionId, int? currentSlaId)
    {
      // A missing currentSlaId is passed as 0.
      var defaultSla = tSla.GetDefaultSla(personId, sectionId, currentSlaId.HasValue ? currentSlaId.Value : 0);
      object value;
      if (defaultSla == null)
      {
        value = new { };
      }
      else
      {
        value = new { Id = defaultSla.iSlaId };
      }

      return Json(value, JsonRequestBehavior.AllowGet);
    }

    /// <summary>
    /// Returns { Id } of the SLA computed from impact and urgency. It returns null when the person
    /// or section is 0, or when the section has impact/urgency turned off.
    /// </summary>
    public JsonResult SlaCalculator(int personId, int sectionId, int? impactColumnValueId, int? urgencyColumnValueId)
    {
      tSla calculatedSla = null;

      if (personId == 0 || sectionId == 0)
      {
        calculatedSla = null;
      }
      else
      {
        if (tSla.IsImpactOrUrgencyOn(sectionId))
        {
          // A missing impact or urgency falls back to the ticket defaults' column value ids.
          // Because GetValueOrDefault takes a plain argument, both defaults are read even when
          // values are supplied.
          calculatedSla = tSla.SlaCalculator(personId, sectionId, impactColumnValueId.GetValueOrDefault(tHdTicket.DefaultImpact.iColumnValueId), urgencyColumnValueId.GetValueOrDefault(tHdTicket.DefaultUrgency.iColumnValueId));
        }
      }

      return this.Json(calculatedSla == null ? null : new { Id = calculatedSla.iSlaId }, JsonRequestBehavior.AllowGet);
    }

    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public ActionResult Index(int slaId)
    {
      SlaDetailsModel model = SlaDetailsModel.Get(slaId);
      // The command bar is built with the SLA's removed date, so the available commands follow
      // whether the SLA is removed.
      ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SlaIndex, slaId, model.dSlaRemoved);
      ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail");
      return this.View("~/Views/Sla/Index.cshtml", model);
    }

    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public ActionResult Create()
    {
      // Get(0) gives a blank model, and the Edit view is reused. The POST Edit then treats iSlaId
      // 0 as a new record.
      SlaEditModel model = SlaEditModel.Get(0);
      ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

      ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/create-sla");
      return this.View("Edit", model);
    }

    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public ActionResult Edit(int slaId)
    {
      SlaEditModel model = SlaEditModel.Get(slaId);
      // The reaction and deadline checkboxes are derived from whether the hour values exist, so
      // the form opens with each toggle matching the stored data.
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
      return this.View(model);
    }

    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public ActionResult Edit(SlaEditModel model, bool isPopup)
    {
      // Validation errors are collected into isError and ModelState rather than returned early, so
      // the user sees every problem at once.
      bool isError = !ModelState.IsValid;

      // ValidateValues leaves InvalidFormat non-empty when custom column values fail.
      model.customCols.ValidateValues(ControllerContext.HttpContext, nameof(model.customCols));
      if (!string.IsNullOrEmpty(model.customCols.InvalidFormat))
      {
        string[] invalidValues = model.customCols.InvalidFormat.Split(';');

        // InvalidFormat holds ';'-separated pairs, and only the even entries are used as keys.
        // "c5_Suggest;a;c6;b;" splits into five parts, so i takes 0 and 2. That gives the keys
        // "c5" (8 characters, the length of "_Suggest", removed) and "c6".
        for (int i = 0; i < invalidValues.Length - 1; i = i + 2)
        {
          string invalidItem = invalidValues[i];

          if (invalidValues[i].Contains("_Suggest"))
          {
            invalidItem = invalidValues[i].Substring(0, invalidValues[i].Length - 8);
          }

          ModelState.AddModelError(invalidItem, Localization.InvalidValue);
        }

        isError = true;
        ModelState.AddModelError("", Localization.InvalidFormat);

      }

      // When the reaction toggle is on, hours are required and must not be negative; 0 is
      // accepted. The deadline checks below follow the same rule.
      if (model.slaReaction)
      {
        if (!model.nSlaReactionHours.HasValue)
        {
          ModelState.AddModelError("nSlaReactionHours", Localization.FillInThisField);
          isError = true;
        }
      }
      if (model.slaReaction)
      {
        if (model.nSlaReactionHours.HasValue)
        {
          if (model.nSlaReactionHours.Value < 0)
          {
            ModelState.AddModelError("nSlaReactionHours", Localization.EnterPositiveNumericValue);
            isError = true;
          }
        }
      }
      if (model.slaDeadline)
      {
        if (!model.nSlaDeadlineHours.HasValue)
        {
          ModelState.AddModelError("nSlaDeadlineHours", Localization.FillInThisField);
          isError = true;
        }
      }
      if (model.slaDeadline)
      {
        if (model.nSlaDeadlineHours.HasValue)
        {
          if (model.nSlaDeadlineHours.Value < 0)
          {
            ModelState.AddModelError("nSlaDeadlineHours", Localization.EnterPositiveNumericValue);
            isError = true;
          }
        }
      }
      // An opening-hours selection is always required.
      if (model.liOpeningHoursId == null)
      {
        ModelState.AddModelError("liOpeningHoursId", Localization.SelectOpeningHours);
        isError = true;
      }

      try
      {
        if (!isError)
        {
          // A switched-off toggle clears its hours so a value left in the form is not saved.
          // Turning the deadline off also resets Pause.
          if (!model.slaReaction)
          {
            model.nSlaReactionHours = null;
          }
          if (!model.slaDeadline)
          {
            model.nSlaDeadlineHours = null;
            model.Pause = false;
          }

          // FetchValues reads the custom column values and receives ModelState. CreateOrUpdate
          // runs only after it returns without throwing.
          model.customCols.FetchValues(ControllerContext.HttpContext, nameof(model.customCols), ModelState);

          tSla.CreateOrUpdate(model);
        }
      }
      catch (FormatException fex)
      {
        // This message marks errors that are already in ModelState, so only the flag is set. Any
        // other FormatException is added as a form-level error.
        if (fex.Message.Equals(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.CustomColumns.ModelErrorException))
        {
          isError = true;
        }
        else
        {
          ModelState.AddModelError(string.Empty, fex);
          isError = true;
        }
      }

      if (isError)
      {
        // The form is shown again with the popup flag kept and navigation hidden. The help link is
        // chosen by iSlaId, where 0 means the record was being created.
        ViewBag.isPopup = isPopup;
        ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
        if (model.iSlaId == 0)
        {
          ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/create-sla");
        }
        else
        {
          ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail/edit");
        }
        ViewBag.NoNav = true;
        return this.View("~/Views/Sla/Edit.cshtml", model);
      }

      // Popup saves go to PopupEmpty with the selected id and the tab and popup to return to.
      // Otherwise the user goes to the SLA's detail page.
      if (isPopup)
      {
        return RedirectToAction("Index", "PopupEmpty", new { SelectedId = model.iSlaId, ReturnsTab = "sla", ReturnsPopup = "slasuggest", });
      }
      else
      {
        return RedirectToAction("Index", "Sla", new { slaId = model.iSlaId });
      }
    }

    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public ActionResult Recover(string slaIds)
    {
      // false with replacement 0 means recover. The id string is passed through unparsed.
      tSla.RemoveOrRecover(slaIds, false, 0);

      return new EmptyResult();
    }

    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    [Infrastructure.Attributes.Require(nameof(multiSelect))]
    public ActionResult RemoveAndReplace(string slaIds, bool isDetail, bool multiSelect = true)
    {
      var model = new ReplaceSlaModel(slaIds);
      ViewBag.isDetail = isDetail;
      return this.PartialView("~/Views/Sla/_ReplaceSla.cshtml", model);
    }

    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Infrastructure.Attributes.Require(nameof(ReplaceSlaModel.ModelSlaId))]
    public ActionResult RemoveAndReplace(ReplaceSlaModel model, bool isDetail)
    {
      // An empty SlaIds skips removal but still returns 1, the success reply. Any exception is
      // shown on the re-rendered dialog.
      try
      {
        if (!string.IsNullOrEmpty(model.SlaIds))
        {
          // true removes the listed SLAs and passes ModelSlaId as the replacement.
          tSla.RemoveOrRecover(model.SlaIds, true, model.ModelSlaId);
        }

        return this.Json(1);
      }
      catch (Exception ex)
      {
        ModelState.AddModelError("", ex.Message);

        return this.PartialView("~/Views/Sla/_ReplaceSla.cshtml", model);
      }
    }
  }
}

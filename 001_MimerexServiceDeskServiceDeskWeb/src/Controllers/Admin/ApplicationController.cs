/*
 * Handles one application record in the admin area. A single AppModel, created in the constructor,
 * serves every action. GET Edit renders an empty or loaded form, and POST Edit checks the name
 * before it saves and redirects. AllowOrBlock and Delete hand the change to AppModel and answer
 * JSON. Detail and Index render the same mapped view model; Index also builds its command bar from
 * that model's state.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using System;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
  [AccessAuthorize(Roles = "CustomApplicationsManager, Administrator")]
  public class ApplicationController : Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller
  {
    /// <summary>
    /// Created once per controller instance and used by every action, so no action has to build its
    /// own.
    /// </summary>
    private AppModel appModel;

    public ApplicationController()
      : base(SiteIds.Application, AppIds.Admin)
    {
      this.appModel = new AppModel();
    }

    public ActionResult Edit(int? id)
    {
      EditAppViewModel model = new EditAppViewModel();
      // Without an id the blank view model is shown as a "new application" form; with an id the
      // stored record is loaded and the edit help page is used instead.
      if (id.HasValue)
      {
        model = this.appModel.ToEditAppViewModel(id.Value);
        this.ViewBag.HelpUrl = (dynamic) Help.GetUrl("list-of-windows/mimerex-webapp/administration/applications/app/edit");
      }
      else
        this.ViewBag.HelpUrl = (dynamic) Help.GetUrl("list-of-windows/mimerex-webapp/administration/applications/app/new");
      this.ViewBag.Navigation = (dynamic) CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk, null, null);
      return this.View("~/Views/Admin/Application/Edit.cshtml", (object) model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public ActionResult Edit(EditAppViewModel model, bool isPopup)
    {
      // An empty name gets FillInThisField. Only a non-empty name goes on to the duplicate check,
      // which receives the record's Id together with the name.
      if (string.IsNullOrEmpty(model.Name))
        this.ModelState.AddModelError("Name", Resources.Localization.FillInThisField);
      else if (this.appModel.IsNameAlreadyUsed(model.Id, model.Name))
        this.ModelState.AddModelError("Name", Resources.Localization.ApplicationNameAlreadyUsed);
      // A failed form is rendered again with the popup flag and NoNav, so it stays in the same
      // presentation mode the user submitted from.
      if (!this.ModelState.IsValid)
      {
        this.ViewBag.isPopup = (dynamic) isPopup;
        this.ViewBag.NoNav = (dynamic) true;
        this.ViewBag.Navigation = (dynamic) CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk, null, null);
        return this.View("~/Views/Admin/Application/Edit.cshtml", (object) model);
      }
      this.appModel.CreateOrUpdate(model);
      // The popup branch reports the id found by name after saving, while the non-popup branch
      // redirects with model.Id as it was submitted.
      int? idByName = this.appModel.GetIdByName(model.Name);
      return isPopup ? (ActionResult) this.RedirectToAction("Index", "PopupEmpty", (object) new
      {
        item = idByName,
        action = "editApplication"
      }) : (ActionResult) this.RedirectToAction("Index", "Application", (object) new
      {
        id = model.Id
      });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public ActionResult AllowOrBlock(int id, bool allow)
    {
      this.appModel.AllowOrBlock(id, allow);
      // Returns JSON 1 in every case, since nothing from AllowOrBlock is inspected; Delete below
      // does the same.
      return (ActionResult) this.Json((object) 1);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public ActionResult Delete(int id)
    {
      this.appModel.Delete(id);
      return (ActionResult) this.Json((object) 1);
    }

    public ActionResult Detail(int id)
    {
      return (ActionResult) this.PartialView("~/Views/Admin/Application/_Detail.cshtml", (object) this.appModel.MapToViewModel(id));
    }

    public ActionResult Index(int id)
    {
      AppDetailViewModel viewModel = this.appModel.MapToViewModel(id);
      // Carries the id and the enabled and certified flags, so the Index command set can match the
      // application's current state.
      ApplicationsHelper applicationsHelper = new ApplicationsHelper()
      {
        ApplicationId = viewModel.Id,
        IsEnabled = viewModel.IsEnabled,
        IsCertified = viewModel.IsCertified
      };
      this.ViewBag.Navigation = (dynamic) CommandsWrapper.SetCommands(CommandsForPage.ApplicationIndex, applicationsHelper, null);
      this.ViewBag.HelpUrl = (dynamic) Help.GetUrl("list-of-windows/mimerex-webapp/administration/applications/app");
      return (ActionResult) this.PartialView("~/Views/Admin/Application/Index.cshtml", (object) viewModel);
    }
  }
}

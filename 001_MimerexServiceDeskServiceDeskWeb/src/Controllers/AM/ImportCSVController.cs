/*
 * Runs the asset-module CSV import as a series of steps, each tied together by the Guid that the
 * upload returns. SelectFile stores the posted file and passes that Guid on, either as JSON or by
 * redirecting to SetUpImport, which builds the setup model for the file, parent object and
 * optional separator. CheckImport rebuilds an ImportCSVModel from the posted setup and runs the
 * check. DoImport and ReadProgress look the model up by Guid in the current identity's CSVImports
 * map, so they work only after a model has been registered there under that Guid.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ImportCSV;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using System;
using System.Web;
using System.Web.Mvc;
using Mimerex.Global;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM
{
  /// <summary>
  /// Every action needs the AM module; the actions marked OverrideAuthorization replace this check
  /// with one that also needs the AssetManager or AssetAdministrator role.
  /// </summary>
  [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
  public class ImportCSVController : Infrastructure.Controller
  {
    public ImportCSVController()
      : base("", AppIds.AM)
    { }

    [OverrideAuthorization]
    [Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes.AccessAuthorize(Roles = "AssetManager, AssetAdministrator", RequiredModules = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes.AccessAuthorizeAttribute.ModulesCombination.AM)]
    public ActionResult SelectFile(int? parentObjectId)
    {
      ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/import-csv");
      return View(parentObjectId);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [OverrideAuthorization]
    [Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes.AccessAuthorize(Roles = "AssetManager, AssetAdministrator", RequiredModules = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes.AccessAuthorizeAttribute.ModulesCombination.AM)]
    public ActionResult SelectFile(HttpPostedFileBase autoSubmitFile, int parentObjectId, bool openInPopup = false, bool isIdRequest = false)
    {
      // The returned Guid identifies this upload in every later step.
      var guid = ImportCSVModel.UploadFile(autoSubmitFile);

      // A script caller that sets isIdRequest gets only the Guid as JSON and stays on its page
      // instead of being redirected.
      if (isIdRequest)
        return Json(guid);

      return RedirectToAction(
        "SetUpImport",
        "ImportCSV",
        new
        {
          guid = guid,
          parentObjectId = parentObjectId,
          isPopup = openInPopup
        }
      );
    }

    public ActionResult SetUpImport(Guid guid, int parentObjectId, bool isPopup, string separator = null)
    {
      // The Guid and parent id stay the same, so reloading with another separator sets up the same
      // uploaded file again.
      var model = SetUpImportModel.GetOrCreate(guid, parentObjectId, separator);
      ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/import-csv");
      ViewBag.isPopup = isPopup;
      return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryTokenAttribute]
    public ActionResult CheckImport(SetUpImportModel setupModel, bool isPopup)
    {
      // The check runs before the view is rendered, so its results are already in the model.
      ImportCSVModel model = new ImportCSVModel(setupModel);
      model.ExecuteCheck();

      ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/import-csv");
      ViewBag.isPopup = isPopup;
      return View(model);
    }

    public ActionResult DoImport(Guid guid, bool isPopup)
    {
      ImportCSVModel model;
      // If the Guid is unknown to the current identity, no import can run, and the user is told to
      // start again.
      if (!PersonPrincipal.Current.LocalIdentity.CSVImports.TryGetValue(guid, out model))
        throw new ImportCsvException("Error during import. Try import again.");

      // Progress goes into importProgress, which ReadProgress reads while the import runs.
      model.ExecuteImport();

      ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/import-csv");
      ViewBag.isPopup = isPopup;
      return View(model);
    }

    public JsonResult ReadProgress(Guid guid)
    {
      ImportCSVModel model;
      // AllowGet is needed because MVC refuses JSON to GET requests otherwise, and this endpoint
      // is polled with GET.
      if (PersonPrincipal.Current.LocalIdentity.CSVImports.TryGetValue(guid, out model))
      {
        return Json(new
          {
            Protocol = StringLib.ReplaceNewLinesWithBr(model.importProgress.TextWriter.ToString()),
            Finished = model.importProgress.Finished,
            Result = model.importProgress.Result
          }, JsonRequestBehavior.AllowGet);
      }

      // Reporting Finished true with Result false for an unknown Guid stops a polling client
      // instead of letting it wait forever.
      return Json(new
        {
          Protocol = "Error during import. Try import again.",
          Finished = true,
          Result = false
        }, JsonRequestBehavior.AllowGet);
    }
  }
}

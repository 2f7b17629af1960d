/*
 * Handles creating, renaming, deleting and editing the code of scripts. GET actions return a
 * dialog partial or the edit view. The POST actions for New and Rename first run CheckScriptName
 * into ModelState. On failure they re-render the dialog with errors; otherwise they call
 * ScriptModel and answer with JSON. EditCode saves and compiles the code, then returns its
 * diagnostics split into errors and warnings.
 */
using System.Linq;
using System.Web;
using System.Web.Mvc;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Newtonsoft.Json;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "CustomApplicationsManager, Administrator")]
    public class ScriptController : Infrastructure.Controller
    {
        private ScriptModel scriptModel;

        public ScriptController() : base(SiteIds.Script, AppIds.Admin)
        {
            scriptModel = new ScriptModel();
        }

        public ActionResult New(int appId)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/applications/app/scripts/new");
            return PartialView("~/Views/Admin/Script/_New.cshtml", new NewScriptViewModel(appId));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult New(NewScriptViewModel model)
        {
            // A new script has no id yet, so null is passed here; Rename passes the existing
            // ScriptId instead.
            scriptModel.CheckScriptName(ModelState, model.Name, model.AppId, null);
            if (!ModelState.IsValid)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/applications/app/scripts/new");
                return PartialView("~/Views/Admin/Script/_New.cshtml", model);
            }
            // On success the client receives the integer from CreateOrUpdate as JSON instead of
            // HTML. The caller must therefore tell a re-rendered form apart from a number.
            int result = scriptModel.CreateOrUpdate(model);
            return Json(result);
        }

        public ActionResult Rename(int appId, int scriptId, string name)
        {
            RenameScriptViewModel model = new RenameScriptViewModel(appId, scriptId, name);

            return PartialView("~/Views/Admin/Script/_Rename.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Rename(RenameScriptViewModel model)
        {
            scriptModel.CheckScriptName(ModelState, model.Name, model.AppId, model.ScriptId);
            if (!ModelState.IsValid)
            {
                return PartialView("~/Views/Admin/Script/_Rename.cshtml", model);
            }
            scriptModel.Rename(model);
            // Only the validated name is returned.
            return Json(new { Name = model.Name });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(int id)
        {
            scriptModel.Delete(id);
            // The answer is 1 whenever Delete returns normally; an exception from Delete
            // propagates instead of producing a JSON reply.
            return Json(1);
        }

        public ActionResult Edit(int id)
        {
            EditScriptViewModel model = scriptModel.ToEditScriptViewModel(id);
            // A non-null ViewBag.isPopup wins. Otherwise popup mode is on only when the Popup
            // parameter equals "True" exactly; for example, "true" gives false, since string
            // equality is case-sensitive.
            model.IsPopup = ViewBag.isPopup != null ? ViewBag.isPopup : Request.Params["Popup"] == "True";
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ScriptEdit);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/applications/app/scripts/edit");
            return View("~/Views/Admin/Script/Edit.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EditCode(int id, string code)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ScriptEdit);
            var result = scriptModel.SaveAndCompile(id, code);
            // Null or empty diagnostics go to the else branch. Otherwise each severity list is
            // serialized to a JSON string, so the client must parse errors and warnings a second
            // time. Diagnostics with Info or Hidden severity are dropped.
            if (result != null && result.Any())
            {
                string errors = JsonConvert.SerializeObject(result.Where(x => x.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error)),
                    warnings = JsonConvert.SerializeObject(result.Where(x => x.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Warning));

                return Json(new { errors, warnings });
            }
            else
                return Json(new { errors = new EmptyResult(), warnings = new EmptyResult() });
        }
    }
}

/*
 * Handles the applications admin list, XML export of one application, and a staged XML import.
 * Upload deserializes a posted file and stores the model in Session under a fresh GUID, which is
 * returned to the client. AlreadyExists and Import then fetch that same session entry by GUID.
 * Upload must therefore run first, in the same session, before either of the other two calls can
 * find a model.
 */
using System;
using System.IO;
using System.Web.Mvc;
using System.Xml.Serialization;

using ApplicationsViewModel = Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.ApplicationsViewModel;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Web;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.XmlExport;
using AppModel = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications.AppModel;
using System.Text.RegularExpressions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    [AccessAuthorize(Roles = "CustomApplicationsManager, Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAMCustomApps)]
    public class ApplicationsController : Infrastructure.Controller
    {
        public ApplicationsController()
            : base(Models.SiteIds.Applications, Models.AppIds.Admin)
        {
        }

        public ActionResult Index()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/applications");
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ApplicationsIndex);            

            var vm = new ApplicationsViewModel();

            return View("~/Views/Admin/Applications/Index.cshtml", vm);
        }

        public FileStreamResult Export(int appId)
        {
            var aplicationXmlModel = new MimerexApplicationXmlModel();
            // LoadApp fills the XML model from the application with this id before serialization.
            aplicationXmlModel.LoadApp(appId);

            var xmlSerializer = new XmlSerializer(typeof(MimerexApplicationXmlModel));
            var ms = new MemoryStream();
            xmlSerializer.Serialize(ms, aplicationXmlModel);                       

            // The stream is rewound so that FileStreamResult reads the XML from its start. It is
            // handed to the result rather than disposed here.
            ms.Seek(0, SeekOrigin.Begin);

            var appName = aplicationXmlModel.Applications.FirstOrDefault()?.Name;
            // Produces names like "Payroll-yyyyMMdd-HHmm.xml" from the local time. If the model
            // has no applications, appName is null and the name begins with the hyphen.
            var fileName = appName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".xml";            

            return new FileStreamResult(ms, "application/xml"){ FileDownloadName = fileName };
        }

        [HttpPost]
        public ActionResult Upload(HttpPostedFileBase file)
        {
            var xmlSerializer = new XmlSerializer(typeof(MimerexApplicationXmlModel));
            try
            {
                // XmlSerializer reports malformed XML as an InvalidOperationException, which the
                // catch below turns into a JSON error. Other exceptions are not caught.
                var model = (MimerexApplicationXmlModel)xmlSerializer.Deserialize(file.InputStream);
                var appName = model.Applications.FirstOrDefault()?.Name;
                // A new GUID key keeps each upload's model separate in the session.
                var xmlGuid = Guid.NewGuid().ToString();
                Session[xmlGuid] = model;

                return Json(new { success = true, xmlGuid, name = appName} , JsonRequestBehavior.AllowGet);
            }
            catch (InvalidOperationException ex)
            {
                string line = string.Empty;
                string column = string.Empty;
                Match match = null;

                // Takes the first parenthesised pair of digit runs. For example, "There is an
                // error in XML document (3, 15)." yields line "3" and column "15". With no match,
                // both stay empty strings.
                if ((match = Regex.Match(ex.Message, @"^.*?\((?<line>\d+)[^\d]*(?<char>\d+)\).*$")).Success)
                {
                    line = match.Groups["line"].Value;
                    column = match.Groups["char"].Value;
                }
                
                return Json(new { success = false, line, column }, JsonRequestBehavior.AllowGet);
            }
        }

        public ActionResult AlreadyExists(string xmlGuid)
        {
            // The as-cast yields null when the GUID has no session entry or holds another type.
            var model = Session[xmlGuid] as MimerexApplicationXmlModel;

            var appModel = new AppModel();
            var appName = model.Applications.FirstOrDefault()?.Name;
            // Only the name is passed, so the id parameter keeps its default value.
            var nameTaken = appModel.IsNameAlreadyUsed(name: appName);

            return Json(new { appName, nameTaken }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult Import(string xmlGuid)
        {
            var model = Session[xmlGuid] as MimerexApplicationXmlModel;
            // Imports the stored model; the session entry is left in place afterwards.
            model.Import();
            return Json(new { result = "success" }, JsonRequestBehavior.AllowGet);
        }
    }
}

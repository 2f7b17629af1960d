/*
 * Serves the applications list page and moves applications in and out as XML. Export loads one
 * application into MimerexApplicationXmlModel and streams it as a download. Import takes three
 * requests. Upload deserializes the file, checks script code signatures, stores the parsed model
 * in session under a new GUID and returns that GUID. AlreadyExists and Import then read the same
 * session entry by GUID: the first reports a name clash, the second imports the model and returns
 * the new id. Only the first application in the XML supplies the name and the scripts.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.Apps.Utils;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.XmlExport;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using AutoMapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Xml.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
  [AccessAuthorize(Roles = "CustomApplicationsManager, Administrator")]
  public class ApplicationsController : Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller
  {
    public ApplicationsController()
      : base(SiteIds.Applications, AppIds.Admin)
    {
    }

    public ActionResult Index()
    {
      this.ViewBag.HelpUrl = (dynamic) Help.GetUrl("list-of-windows/mimerex-webapp/administration/applications");
      this.ViewBag.Navigation = (dynamic) CommandsWrapper.SetCommands(CommandsForPage.ApplicationsIndex, new ApplicationsHelper(), (List<string>) null);
      return (ActionResult) this.View("~/Views/Admin/Applications/Index.cshtml", (object) new ApplicationsViewModel());
    }

    public FileStreamResult Export(int appId)
    {
      MimerexApplicationXmlModel applicationXmlModel = new MimerexApplicationXmlModel();
      applicationXmlModel.LoadApp(appId);
      XmlSerializer xmlSerializer = new XmlSerializer(typeof (MimerexApplicationXmlModel));
      // The stream is left open and handed to FileStreamResult, which reads it after the action
      // returns. It has to be rewound to position 0 first, or the download would be empty.
      MemoryStream memoryStream = new MemoryStream();
      xmlSerializer.Serialize((Stream) memoryStream, (object) applicationXmlModel);
      memoryStream.Seek(0L, SeekOrigin.Begin);
      // The file name is the application name, "-" and the local time as yyyyMMdd-HHmm. If the XML
      // holds no application, the null name concatenates as empty and the name starts with "-".
      string downloadFileName = applicationXmlModel.Applications.FirstOrDefault<ApplicationXmlModel>()?.Name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".xml";
      return new FileStreamResult((Stream) memoryStream, "application/xml")
      {
        FileDownloadName = downloadFileName
      };
    }

    [HttpPost]
    public ActionResult Upload(HttpPostedFileBase file)
    {
      XmlSerializer xmlSerializer = new XmlSerializer(typeof (MimerexApplicationXmlModel));
      try
      {
        MimerexApplicationXmlModel model = (MimerexApplicationXmlModel) xmlSerializer.Deserialize(file.InputStream);
        IEnumerable<ScriptXmlModel> first = model.Applications.FirstOrDefault<ApplicationXmlModel>()?.Scripts;
        // Missing scripts become an empty sequence, so both signature checks below find nothing
        // and pass.
        IEnumerable<ScriptXmlModel> source = first != null ? first : Enumerable.Empty<ScriptXmlModel>();
        // When neither module is activated, any script without a Codesign value rejects the whole
        // upload with NoCodesign.
        if (!Activation.IsModuleActivated((ModuleInfo.ModuleId) 3348) && !Activation.IsModuleActivated((ModuleInfo.ModuleId) 3860) && source.Any<ScriptXmlModel>((Func<ScriptXmlModel, bool>) (script => string.IsNullOrEmpty(script.Codesign))))
          return (ActionResult) this.Json((object) new
          {
            Success = false,
            NoCodesign = true
          }, JsonRequestBehavior.AllowGet);
        // Once at least one script is signed, every script in the list, signed or not, is mapped
        // to Script and validated, and the first failure returns NoCodesign.
        if (source.Any<ScriptXmlModel>((Func<ScriptXmlModel, bool>) (script => !string.IsNullOrEmpty(script.Codesign))))
        {
          IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();
          // The using block disposes the checker even on the early return inside the loop.
          using (CodesignChecker codesignChecker = new CodesignChecker())
          {
            foreach (ScriptXmlModel scriptXmlModel in source)
            {
              if (!codesignChecker.ValidateSignature(mapper.Map<Script>((object) scriptXmlModel)))
                return (ActionResult) this.Json((object) new
                {
                  Success = false,
                  NoCodesign = true
                }, JsonRequestBehavior.AllowGet);
            }
          }
        }
        string appName = model.Applications.FirstOrDefault<ApplicationXmlModel>()?.Name;
        // The GUID key lets the later AlreadyExists and Import requests find this parsed model
        // without the file being uploaded again.
        string xmlGuid = Guid.NewGuid().ToString();
        this.Session[xmlGuid] = (object) model;
        return (ActionResult) this.Json((object) new
        {
          Success = true,
          XmlGuid = xmlGuid,
          AppName = appName
        }, JsonRequestBehavior.AllowGet);
      }
      catch (InvalidOperationException ex)
      {
        string str1 = string.Empty;
        string str2 = string.Empty;
        Match match;
        // The regex takes the first two digit runs inside parentheses in the message. For example,
        // "There is an error in XML document (3, 15)." gives line "3" and char "15"; with no match
        // both stay empty strings.
        if ((match = Regex.Match(ex.Message, "^.*?\\((?<line>\\d+)[^\\d]*(?<char>\\d+)\\).*$")).Success)
        {
          str1 = match.Groups["line"].Value;
          str2 = match.Groups["char"].Value;
        }
        string lineNumber = str1;
        string columnNumber = str2;
        return (ActionResult) this.Json((object) new
        {
          Success = false,
          LineNumber = lineNumber,
          ColumnNumber = columnNumber
        }, JsonRequestBehavior.AllowGet);
      }
    }

    public ActionResult AlreadyExists(string xmlGuid)
    {
      MimerexApplicationXmlModel session = this.Session[xmlGuid] as MimerexApplicationXmlModel;
      AppModel appModel = new AppModel();
      string appName = session.Applications.FirstOrDefault<ApplicationXmlModel>()?.Name;
      // No record id is passed, because the imported application does not exist yet; only its name
      // is checked.
      bool alreadyExists = appModel.IsNameAlreadyUsed(new int?(), appName);
      return (ActionResult) this.Json((object) new
      {
        AppName = appName,
        AlreadyExists = alreadyExists
      }, JsonRequestBehavior.AllowGet);
    }

    public ActionResult Import(string xmlGuid)
    {
      MimerexApplicationXmlModel session = this.Session[xmlGuid] as MimerexApplicationXmlModel;
      // After the import, the new application's id is found by the first application's name.
      session.Import();
      AppService appService = new AppService();
      return (ActionResult) this.Json((object) new
      {
        Result = "success",
        AppId = appService.GetIdByName(session.Applications.FirstOrDefault<ApplicationXmlModel>()?.Name)
      }, JsonRequestBehavior.AllowGet);
    }
  }
}

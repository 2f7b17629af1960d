/*
 * Serves the current user's documents: Index sends the browser to the documents tab of the person
 * detail page, and Sign handles a POST that signs one document. Sign first works out a host string
 * for the client from the request. If the transfer-confirm setting requires it, Sign then checks
 * the user's password again. It either signs the document with that host string or writes a
 * failed-logon audit record. The result is returned as a JSON boolean.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Web.Mvc;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Debugging;
using DebugTrace = Mimerex.API.Common.DebugTrace;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Trace;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Settings;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using Mimerex.API.Common.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandEHF, ForbiddenRoles = "")]
    public class MyDocumentsController : Infrastructure.Controller
    {
        public MyDocumentsController() : base(SiteIds.MyDocuments, AppIds.AM)
        {
        }

        public ActionResult Index()
        {
            return RedirectToAction("Detail", "Person", new { id = "documents" });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Sign(int id, string psswd = null)
        {
            // ziskam ip stroj prihlaseneho uzivatele
            string strIPAddress = "";
            // Every exception in this block is swallowed. strIPAddress keeps whatever it held when
            // the failure happened: empty if header reading failed, or the raw address if only the
            // DNS lookup failed.
            try
            {
                // The forwarded-for header is tried first. If it is empty, the code falls back in
                // turn to remote_addr, UserHostAddress and UserHostName.
                string HostAddress = Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                if (string.IsNullOrEmpty(HostAddress))
                {
                    HostAddress = Request.ServerVariables["remote_addr"];
                    if (string.IsNullOrEmpty(HostAddress))
                    {
                        HostAddress = Request.UserHostAddress;
                        if (string.IsNullOrEmpty(HostAddress))
                        {
                            HostAddress = Request.UserHostName;
                        }
                    }
                }
                else
                {
                    HostAddress = HostAddress.Split(',').Last().Trim();
                }
                // The raw address is stored before the reverse lookup, so a failed lookup still
                // leaves an address rather than an empty string.
                strIPAddress = HostAddress;
                strIPAddress = Dns.GetHostEntry(HostAddress).HostName;
            }
            catch (System.Exception)
            {
            }

            bool boolResult = true;
            // When the setting is not true, boolResult stays true and signing needs no password.
            if (TransferConfirmAlertConfig.Get().RequireUserAuthentication == true)
            {
                // Any positive return value from Authenticate counts as success.
                boolResult = PersonPrincipal.Authenticate(PersonPrincipal.CurrentPerson.sPersonLogin, psswd, false, false) > 0;
            }

            if (boolResult == true)
            {
                Document.Sign(id, strIPAddress);
            }
            else
            {
                // On a failed password the document is not signed and only the audit record is
                // written.
                API.Common.AuditLog.LogAuditRecord(API.Common.AuditLog.MessageType.LogOnFailed, new System.Collections.Generic.SortedDictionary<string, string>(), true);
            }
            return new JsonResult { Data = boolResult };
        }
    }
}

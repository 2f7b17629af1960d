/*
 * Signs a document for the current person, recording a host name or address for the request. When
 * TransferConfirmAlertConfig requires it, the person's password must authenticate first, and a
 * failure is written to the audit log instead of signing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.API.Common;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM
{
  [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandEHF, ForbiddenRoles = "")]
  public class MyDocumentsController : Infrastructure.Controller
  {
    public MyDocumentsController() : base(SiteIds.MyDocuments, AppIds.AM)
    { }

    public ActionResult Index()
    {
      return RedirectToAction("Detail", "Person", new { tab = "documents" });
    }

    /// <summary>
    /// Sign the file (if allowed by configuration
    /// </summary>
    /// <param name="id">Document id</param>
    /// <param name="psswd">User password</param>
    [HttpPost]
    public ActionResult Sign(int id, string psswd = null)
    {
      // The address stays empty only if reading the request fails; every exception in this block
      // is swallowed, so signing goes on without an address.
      var ipAddress = "";
      {
        try
        {
          // Get IP Address
          string ip = Request.ServerVariables["HTTP_X_FORWARDED_FOR"];

          if (string.IsNullOrEmpty(ip))
          {
            ip = Request.ServerVariables["REMOTE_ADDR"];

            if (string.IsNullOrEmpty(ip))
            {
              ip = Request.UserHostAddress;

              if (string.IsNullOrEmpty(ip))
              {
                ip = Request.UserHostName;
              }
            }
          }
          else
          {
            // X-Forwarded-For can hold a comma-separated list, and the last entry is used, so "a,
            // b" gives "b".
            ip = ip.Split(new char[] { ',' }).Last<string>().Trim();
          }
          // The raw address is stored before the host lookup, so a failed DNS lookup keeps the
          // address instead of an empty string.
          ipAddress = ip;

          // Gets the host name
          ipAddress = System.Net.Dns.GetHostEntry(ip).HostName;
        }
        catch (Exception)
        {
        }
      }

      // Signing is allowed unless the configuration demands that the password be checked again.
      bool allowedToSign = true;
      var confirmAlertConfig = TransferConfirmAlertConfig.Get();
      if (confirmAlertConfig.RequireUserAuthentication)
      {
        // A result above zero counts as a successful login for the current person's login name.
        allowedToSign = PersonPrincipal.Authenticate(PersonPrincipal.CurrentPerson.sPersonLogin, psswd, false) > 0;
      }

      if (allowedToSign)
      {
        Document.Sign(id, ipAddress);
      }
      else
      {
        // A failed password leaves the document unsigned and logs an audit record with no details.
        AuditLog.LogAuditRecord(AuditLog.MessageType.DiActDocSignFailedWrongPass, new SortedDictionary<string, string>(), true);
      }

      // The client gets a bare true or false telling whether the document was signed.
      return new JsonResult { Data = allowedToSign };
    }
  }
}

/*
 * Answers POSTed license lookups for an autocomplete: a "suggestion" request returns up to 50
 * matching license records from the license service as JSON, and any type other than "suggestion"
 * or "value" is rejected with HTTP 400.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public class AMLicenseController : Infrastructure.Controller
    {
        public AMLicenseController() : base("", AppIds.AM)
        {
        }

        [HttpPost]
        public JsonResult SuggestLicense(SuggestQueryModel model)
        {
            if (model.Type == "suggestion")
            {
                var licenses = new LicenseService().SuggestLicense(model.Query);
                List<SuggestLicenseModel> result = new List<SuggestLicenseModel>();
                // Caps the reply at 50 entries; since the repository sorts by name, a query
                // matching 120 licenses returns the first 50 alphabetically.
                foreach (var license in licenses.Take(50))
                {
                    result.Add(new SuggestLicenseModel(license.Id, license.Name, license.Count, license.ValidFrom));
                }
                return Json(result);
            }
            else if (model.Type == "value")
            {
                List<SuggestLicenseModel> result = new List<SuggestLicenseModel>();
                return Json(result);
            }
            else
            {
                // A null or misspelled type also lands here, so the caller gets a Bad Request
                // rather than an empty list.
                throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized request type {model.Type}");
            }
        }
    }
}

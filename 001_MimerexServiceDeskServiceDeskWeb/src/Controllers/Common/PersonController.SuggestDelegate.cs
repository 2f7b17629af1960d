/*
 * Serves a person-picker suggestion endpoint and an email-signatures settings page. The POST
 * suggestion action branches on the request type. A "suggestion" request searches delegates by
 * typed text within an account. A "value" request turns a delimited list of person ids back into
 * display entries. Both paths share a cancellation token, so database work stops if the request is
 * cancelled or the client disconnects.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Optimization;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using AccessAuthorizeAttributeInfrastructure = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes.AccessAuthorizeAttribute;
using ControllerInfrastructure = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller;
using Help = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Help;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {
        [HttpPost]
        public async Task<JsonResult> SuggestDelegate(SuggestQueryModel model, int personId, int? accountId, CancellationToken cancellationToken)
        {
            // The linked source cancels as soon as either the action's token or the
            // client-disconnect token fires.
            CancellationTokenSource cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);

            // neni-li náhodou id provozu menší než 1 (mezi žádostmi v menu se posílá "-1"), tak neprohledává 
            if (!(accountId > 0))
            {
                // A null accountId also lands here, because the lifted comparison null > 0 is
                // false.
                return Json(null);
            }

            if (model.Type == "suggestion")
            {
                // The guard above ensures accountId has a positive value, so the 0 fallback is
                // never used.
                IEnumerable <dynamic> delegates = await GetDelegateComboBoxItemsAsync(model.Query, personId, accountId ?? 0, cancellationSource.Token);
                List <SuggestPersonModel> suggests = new List<SuggestPersonModel>();

                foreach (dynamic delegat in delegates)
                {
                    // A null account name becomes an empty string in the suggestion.
                    suggests.Add(new SuggestPersonModel(delegat.iPersonId, delegat.sPerson, string.IsNullOrEmpty(delegat.sAccount) ? string.Empty : delegat.sAccount, delegat.PersonPortraitHash, delegat.sPersonEmail));
                }

                return Json(suggests);
            }
            else if (model.Type == "value")
            {
                List<SuggestPersonModel> suggests = new List<SuggestPersonModel>();

                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter is used. For example, "12,34" with ","
                    // gives two ids. int.Parse throws on any non-numeric part, including the empty
                    // part in "12,,34".
                    string[] ids = model.Query.Split(model.Delimiter[0]);
                    foreach (string id in ids)
                    {
                        // Ids are looked up one at a time, in order. An id with no result is
                        // skipped.
                        dynamic delegat = await tPerson.SuggestOneWithoutCustomAsync(int.Parse(id), cancellationSource.Token);
                        if (delegat != null)
                        {
                            suggests.Add(new SuggestPersonModel(delegat.PersonId, delegat.sPerson, string.IsNullOrEmpty(delegat.sAccount) ? string.Empty : delegat.sAccount, delegat.PersonPortraitHash, delegat.sPersonEmail));
                        }
                    }
                }

                return Json(suggests);
            }

            // Any other Type value ends the request with HTTP 400.
            throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
        }

        /// <summary>
        /// Limited to the SD module combination; OverrideAuthorization replaces authorization
        /// filters set at a higher scope.
        /// </summary>
        [AccessAuthorizeAttributeInfrastructure(RequiredModules = AccessAuthorizeAttributeInfrastructure.ModulesCombination.SD), OverrideAuthorization]
        public ActionResult EmailSignatures()
        {
            PersonSignatureModel model = new PersonSignatureModel();

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.Signatures);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/signatures");

            return View(model);
        }
    }
}

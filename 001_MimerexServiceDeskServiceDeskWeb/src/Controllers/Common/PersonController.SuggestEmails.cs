/*
 * Serves an email-picker endpoint in two modes chosen by the request type. "suggestion" searches
 * people matching the query text for the signed-in person and returns those that have a primary
 * email. "value" turns a delimited list of person IDs back into entries with an email. Any other
 * type ends in a Bad Request error.
 */
using Mimerex.API;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {

        [HttpPost]

        public async Task<JsonResult> SuggestEmails(SuggestQueryModel model, CancellationToken cancellationToken)
        {
            // The linked token fires when either the request token or the client-disconnect token
            // fires, so the lookups stop once the browser leaves.
            var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);
            if (model.Type == "suggestion")
            {
                // Načítání hint
                IEnumerable<dynamic> persons = await tPerson.SuggestEmailsAsync(model.Query, PersonPrincipal.Current.LocalIdentity.Details.iPersonId, cancellationSource.Token);
                var suggestions = new List<SuggestPersonModel>();
                // The cap of 50 applies before the email filter, so fewer than 50 entries can come
                // back even when more people match.
                foreach (var person in persons.Take(50))
                {

                    if (!string.IsNullOrEmpty(person.sPersonEmail))
                        suggestions.Add(new SuggestPersonModel(
                            person.iPersonId == null ? 0 : person.iPersonId,
                            string.IsNullOrEmpty(person.sPerson) ? string.Empty : person.sPerson,
                            string.IsNullOrEmpty(person.sAccount) ? string.Empty : person.sAccount,
                            person.PersonPortraitHash,
                            person.sPersonEmail));
                }

                return Json(suggestions);
            }
            else if (model.Type == "value")
            {
                // Načtení konkrétní person

                var suggests = new List<SuggestPersonModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter splits the query; for example "12;34"
                    // with ";" gives "12" and "34".
                    var idPersonEmailAddressTexts = model.Query.Split(model.Delimiter[0]);
                    foreach (var item in idPersonEmailAddressTexts)
                    {
                        // Each item must be an integer, or int.Parse throws; IDs are fetched one
                        // at a time, in order.
                        dynamic person = await tPerson.SuggestOneWithoutCustomAsync(int.Parse(item), cancellationSource.Token);

                        // The primary email is preferred, and Email2 fills in when it is empty;
                        // people with neither are dropped.
                        if (person != null && (!string.IsNullOrEmpty(person.sPersonEmail) || !string.IsNullOrEmpty(person.Email2)))
                            suggests.Add(new SuggestPersonModel(
                                person.PersonId,
                                person.sPerson,
                                string.IsNullOrEmpty(person.sAccount) ? string.Empty : person.sAccount,
                                person.PersonPortraitHash,
                                string.IsNullOrEmpty(person.sPersonEmail) ? person.Email2 : person.sPersonEmail));
                    }
                }

                return Json(suggests);
            }

            // A null type also reaches this error.
            throw new CustomHttpException(System.Net.HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
        }
    }
}

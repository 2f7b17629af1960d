/*
 * Answers a person-picker request with a JSON list of persons, in one of two modes chosen by
 * model.Type. "suggestion" searches by text through tPerson.SuggestAsync, keeps at most 50 hits,
 * maps them to SuggestPersonModel, and can drop persons lacking an SLA for the given sections.
 * "value" turns a delimited list of person ids back into entries, one lookup per id. Both modes
 * use one token that cancels if the caller cancels or the client disconnects, and any other type
 * ends in HTTP 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Threading.Tasks;
using System.Threading;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {
        public async Task<JsonResult> SuggestPersonsFromSameOrganization(SuggestQueryModel model, int? personId, int? accountId, CancellationToken cancellationToken, string sectionIds = null, bool respectSLA = false)
        {
            // Linking both tokens lets either the request's cancellation or a client disconnect
            // stop the pending lookups.
            var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);

            if (model.Type == "suggestion")
            {
                // A null query is sent as an empty string, and a missing personId is sent as 0.
                var persons = await tPerson.SuggestAsync(
                    model.Query == null ? "" : model.Query, accountId, false, (personId.HasValue ? personId.Value : 0), cancellationSource.Token, true);

                var persons2 = new List<SuggestPersonModel>();

                // The cap of 50 comes before SLA filtering, so fewer than 50 may be returned even
                // when more persons match.
                foreach (var person in persons.Take(50))
                {
                    // An empty DisplayLine2 becomes String.Empty, and when PersonEmail is null or
                    // empty, PersonEmail2 is used instead.
                    persons2.Add(new SuggestPersonModel(
                        person.PersonId,
                        person.DisplayLine1,
                        person.DisplayLine2 == null
                            || String.IsNullOrEmpty(person.DisplayLine2)
                            ? String.Empty
                            : person.DisplayLine2,
                        person.PersonPortraitHash,
                        person.PersonEmail == null
                            || String.IsNullOrEmpty(person.PersonEmail)
                            ? person.PersonEmail2 : person.PersonEmail));
                }

                if (respectSLA && sectionIds != null)
                {
                    // For "3,5,3" the sections checked are 3 and 5, and each pass removes persons
                    // without an SLA for that section. Only persons with an SLA in every listed
                    // section remain, and a non-numeric entry makes int.Parse throw.
                    foreach(var sectionId in sectionIds.Split(',').Select(int.Parse).Distinct().ToList())
                    {
                        persons2.RemoveAll(m => !tPerson.HasAnySla(m.Id, sectionId));
                    }
                }

                return Json(persons2);
            }
            else if (model.Type == "value")
            {

                var suggests = new List<SuggestPersonModel>();

                if (!String.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter splits the query, so "12,40" with ","
                    // gives two lookups. Convert.ToInt32 throws on a non-numeric part, and ids
                    // with no match are skipped.
                    var values = model.Query.Split(model.Delimiter[0]);
                    foreach (var value in values)
                    {
                        var item = await tPerson.SuggestOneAsync(Convert.ToInt32(value), cancellationSource.Token);

                        if (item != null)
                            suggests.Add(
                                new SuggestPersonModel(
                                    item.PersonId,
                                    item.DisplayLine1,
                                    item.DisplayLine2 == null
                                        || String.IsNullOrEmpty(item.DisplayLine2)
                                        ? String.Empty
                                        : item.DisplayLine2,
                                    item.PersonPortraitHash,
                                    item.PersonEmail == null
                                        || String.IsNullOrEmpty(item.PersonEmail)
                                        ? item.PersonEmail2 : item.PersonEmail));
                    }
                }
                return Json(suggests);
            }
            // Any type other than "suggestion" or "value" ends here.
            throw new HttpException(500, "");
        }
    }
}

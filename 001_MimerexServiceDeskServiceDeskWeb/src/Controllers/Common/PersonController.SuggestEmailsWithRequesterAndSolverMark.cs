/*
 * Answers a person-suggestion request for an email field in one of two modes chosen by model.Type.
 * In "suggestion" mode it searches people by the typed text and keeps those with an email. It also
 * adds two marker entries, ids -1 and -2, when the query is empty or matches their labels. In
 * "value" mode it turns a delimited list of person ids back into entries. Both modes return JSON,
 * and any other type becomes a 400 error.
 */
using Mimerex.API.Utils;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Threading;
using System.Threading.Tasks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {
        [HttpPost]
        public async Task<JsonResult> SuggestEmailsWithRequesterAndSolverMark(SuggestQueryModel model, CancellationToken cancellationToken)
        {
            // Linking the action's token with the client-disconnect token lets the lookups below
            // stop either when the request is cancelled or when the browser disconnects.
            CancellationTokenSource cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);

            List<SuggestPersonModel> suggests;
            switch (model.Type)
            {
                case "suggestion":
                    suggests = new List<SuggestPersonModel>();
                    SuggestPersonModel requester = new SuggestPersonModel(-1, Resources.Localization.MarkSolver, Resources.Localization.MessageWillBeSentToSolver, null, "", true);
                    SuggestPersonModel solver = new SuggestPersonModel(-2, Resources.Localization.MarkRequester, Resources.Localization.MessageWillBeSentToRequester, null, "" ,true);
                    if (!string.IsNullOrEmpty(model.Query))
                    {
                        // Take(50) caps the raw search results before the email check, so fewer
                        // than 50 entries may be added.
                        foreach (var sPerson in (await tPerson.SuggestEmailsAsync(model.Query, PersonPrincipal.Current.LocalIdentity.Details.iPersonId, cancellationSource.Token)).Take(50))
                        {
                            if (!string.IsNullOrEmpty(sPerson.sPersonEmail))
                            {
                                suggests.Add(new SuggestPersonModel(sPerson.iPersonId == null ? 0 : sPerson.iPersonId, string.IsNullOrEmpty(sPerson.sPerson) ? string.Empty : sPerson.sPerson, string.IsNullOrEmpty(sPerson.sAccount) ? string.Empty : sPerson.sAccount, sPerson.PersonPortraitHash, sPerson.sPersonEmail));
                            }
                        }

                        // The query and each marker's NameWithEmail are both stripped of
                        // diacritics and compared case-insensitively, so accented and unaccented
                        // spellings match each other.
                        string search = StringLib.StripDiacritics(model.Query);
                        if (Infrastructure.StringExtensions.ContainsIgnoreCase(StringLib.StripDiacritics(requester.NameWithEmail), search))
                            suggests.Add(requester);
                        if (Infrastructure.StringExtensions.ContainsIgnoreCase(StringLib.StripDiacritics(solver.NameWithEmail), search))
                            suggests.Add(solver);
                    }
                    else
                    {
                        // With an empty query no search runs, and only the two markers are
                        // returned.
                        suggests.Add(requester);
                        suggests.Add(solver);
                    }

                    return Json(suggests);
                case "value":
                    suggests = new List<SuggestPersonModel>();
                    if (!string.IsNullOrEmpty(model.Query))
                    {
                        // Only the first character of Delimiter is used. Each piece must parse as
                        // an integer, otherwise int.Parse throws.
                        string[] personsId = model.Query.Split(new char[] { model.Delimiter[0] });
                        foreach (var input in personsId)
                        {
                            var p = await tPerson.SuggestOneWithoutCustomAsync(int.Parse(input), cancellationSource.Token);
                            // People with neither a primary email nor Email2 are left out.
                            if (p != null && (!string.IsNullOrEmpty(p.sPersonEmail) || !string.IsNullOrEmpty(p.Email2)))
                            {
                                // The primary email is used when present, and Email2 only when it
                                // is empty.
                                suggests.Add(new SuggestPersonModel(p.PersonId, p.sPerson, string.IsNullOrEmpty(p.sAccount) ? string.Empty : p.sAccount, p.PersonPortraitHash, string.IsNullOrEmpty(p.sPersonEmail) ? p.Email2 : p.sPersonEmail));
                            }
                        }
                    }
                    return Json(suggests);
                default:
                    // Any type other than "suggestion" or "value" is reported to the client as a
                    // bad request.
                    throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
            }
        }
    }
}

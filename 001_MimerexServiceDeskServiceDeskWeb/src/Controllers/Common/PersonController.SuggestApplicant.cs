/*
 * Returns JSON person suggestions for an applicant picker in one of two modes chosen by the query
 * type. "suggestion" runs a text search, keeps at most 50 hits and can drop people lacking an SLA.
 * "value" turns a delimited list of person ids back into display entries. Any other type ends in
 * an HTTP 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {
        [Infrastructure.Custom.ActionSessionState(SessionStateBehavior.ReadOnly)]
        public async Task<JsonResult> SuggestApplicant(SuggestQueryModel model, int? personId, CancellationToken cancellationToken, string sectionIds = null, bool respectSLA = false)
        {
            // Cancels the lookups when either the request token fires or the client disconnects.
            CancellationTokenSource cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);

            if (model.Type == "suggestion")
            {
                var rdrSuggests = await tPerson.SuggestApplicantAsync(model.Query ?? "", personId ?? 0, cancellationSource.Token);
                var suggests = new List<SuggestPersonModel>();
                var users = rdrSuggests.Take(50);
                foreach (var user in users)
                {
                    // Falls back to the second email only when the first is null or empty.
                    suggests.Add(new SuggestPersonModel(user.PersonId, user.DisplayLine1, string.IsNullOrEmpty(user.DisplayLine2) ? string.Empty : user.DisplayLine2, user.PersonPortraitHash, string.IsNullOrEmpty(user.PersonEmail) ? user.PersonEmail2 : user.PersonEmail));
                }

                if (respectSLA && sectionIds != null)
                {
                    // Each distinct section removes people without an SLA there, so only people
                    // with an SLA in every listed section remain; "3,5,3" checks sections 3 and 5.
                    // A non-numeric entry makes int.Parse throw.
                    foreach (var sectionId in sectionIds.Split(',').Select(int.Parse).Distinct().ToList())
                        suggests.RemoveAll(m => !tPerson.HasAnySla(m.Id, sectionId));
                }

                return Json(suggests);
            }
            else if (model.Type == "value")
            {
                var suggests = new List<SuggestPersonModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter splits the query, and each piece must
                    // parse as an int.
                    var ids = model.Query.Split(model.Delimiter[0]);
                    foreach (var id in ids)
                    {
                        dynamic user = await tPerson.SuggestOneAsync(int.Parse(id), cancellationSource.Token);
                        // Ids with no matching person are skipped.
                        if (user != null)
                            suggests.Add(new SuggestPersonModel(user.PersonId, user.DisplayLine1, string.IsNullOrEmpty(user.DisplayLine2) ? string.Empty : user.DisplayLine2, user.PersonPortraitHash, string.IsNullOrEmpty(user.PersonEmail) ? user.PersonEmail2 : user.PersonEmail));
                    }
                }

                return Json(suggests);
            }
            else
                throw new HttpException(500, "");
        }
    }
}

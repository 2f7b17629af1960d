/*
 * Answers a POST for person suggestions in one of two modes chosen by model.Type. "suggestion"
 * searches by query text, and "value" turns delimiter-separated person ids back into entries. Both
 * modes build SuggestPersonModel rows the same way and return them as JSON. Any other type raises
 * a bad-request error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Linq.Expressions;
using System.Net;
using System.Web;
using AutoMapper;
using Microsoft.ApplicationInsights;
using AttributeUsageAttribute = System.AttributeUsageAttribute;
using AttributeTargets = System.AttributeTargets;
using System.Security.Principal;
using Microsoft.Graph;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {
        #region Suggest

        [HttpPost]
        public async Task<JsonResult> Suggest(SuggestQueryModel model, CancellationToken cancellationToken, bool rightLimitation = true)
        {
            // Linking both tokens stops a lookup when either the caller cancels or the client
            // disconnects.
            var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);
            if (model.Type == "suggestion")
            {
                var r = await tPerson.SuggestAsync(model.Query, null, false, null, cancellationSource.Token, rightLimitation);
                List<SuggestPersonModel> suggests = new List<SuggestPersonModel>();

                // At most the first 50 matches are sent, however many the search returns.
                foreach (var item in r.Take(50))
                {
                    // Email falls back to PersonEmail2 when PersonEmail is null or empty, and a
                    // missing second display line becomes an empty string.
                    suggests.Add(new SuggestPersonModel(item.PersonId, item.DisplayLine1, string.IsNullOrEmpty(item.DisplayLine2) ? string.Empty : item.DisplayLine2,
                        item.PersonPortraitHash, string.IsNullOrEmpty(item.PersonEmail) ? item.PersonEmail2 : item.PersonEmail));
                }

                return Json(suggests);
            }
            if (model.Type == "value")
            {
                var suggests = new List<SuggestPersonModel>();
                // An empty or null query returns an empty JSON list.
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter splits the query, so "12,40" with ","
                    // gives ids 12 and 40. int.Parse throws on any part that is not an integer,
                    // including the empty one in "12,,40".
                    var Queryvalues = model.Query.Split(model.Delimiter[0]);
                    foreach (var value in Queryvalues)
                    {
                        // Ids are looked up one at a time in order, and ids with no match are
                        // skipped.
                        var person = await tPerson.SuggestOneAsync(int.Parse(value), cancellationSource.Token);
                        if (person != null)
                        {
                            suggests.Add(new SuggestPersonModel(person.PersonId, person.DisplayLine1, string.IsNullOrEmpty(person.DisplayLine2) ? string.Empty : person.DisplayLine2,
                            person.PersonPortraitHash, string.IsNullOrEmpty(person.PersonEmail) ? person.PersonEmail2 : person.PersonEmail));
                        }

                    }
                }
                return Json(suggests);
            }
            throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
        }
        #endregion
    }
}

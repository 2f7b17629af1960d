/*
 * Serves JSON suggestions for ticket pickers, branching on the request type. A "suggestion"
 * request returns tile models from a free-text search. A "value" request turns delimiter-separated
 * ticket ids back into named entries. Both actions link the action's cancellation token with the
 * client-disconnect token, so database lookups stop when either one fires. Any other type raises a
 * BadRequest exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    public partial class TicketController : Infrastructure.Controller
    {
        public async Task<JsonResult> SuggestTicketForRelation(SuggestQueryModel model, CancellationToken cancellationToken)
        {
            // The linked source cancels when either the request token is cancelled or the client
            // disconnects.
            CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);

            if (model.Type == "suggestion")
            {
                var suggests = new List<BaseTileModel>();
                if (string.IsNullOrEmpty(model.Query))
                {
                    // An empty query skips the database search and offers the recently displayed
                    // tickets instead.
                    suggests.AddRange(GetLastDisplayedTicketsList());
                }
                else
                {
                    var queryResult = await tHdTicket.TicketSuggestionAsync(string.IsNullOrEmpty(model.Query) ? string.Empty : model.Query, source.Token);
                    foreach (var item in queryResult)
                    {
                        suggests.Add(TicketsTileModel.GetTileFromDynamic(item, Url));
                    }
                }
                return Json(suggests);
            }

            if (model.Type == "value")
            {
                // The split uses only the first character of Delimiter, so "12,34" with "," gives
                // "12" and "34". A null Query becomes an empty string, but the loop below is
                // skipped in that case.
                string[] RoleIds = (model.Query ?? string.Empty).Split(model.Delimiter[0]);
                var suggests = new List<tHdTicket.SuggestTicketModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    foreach (var roleId in RoleIds)
                    {
                        // Ids are looked up one at a time, in order. A non-numeric id makes
                        // int.Parse throw.
                        dynamic item = await tHdTicket.SpecificTicketSuggestionAsync(int.Parse(roleId), source.Token);
                        // An id with no matching ticket is left out of the result without raising
                        // an error.
                        if (item != null)
                        {
                            // ShortName keeps names under 49 characters. Longer names are cut to
                            // 49 characters plus "...", so a 60-character name becomes 52
                            // characters.
                            suggests.Add(new tHdTicket.SuggestTicketModel
                            {
                                Id = item.TicketId,
                                Name = item.TicketName,
                                ShortName = item.TicketName.Length < 49 ? item.TicketName : item.TicketName.Substring(0, 49) + "...",
                                NameWithTag = item.TicketNameWithTag
                            });
                        }
                    }
                }
                return Json(suggests);
            }

            throw new Infrastructure.CustomHttpException(System.Net.HttpStatusCode.BadRequest, string.Format("Unrecognized request type {0}", model.Type));
        }

        public async Task<JsonResult> SuggestTicketForNode(SuggestQueryModel model, int nodeId, CancellationToken cancellationToken)
        {
            CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);

            if (model.Type == "suggestion")
            {
                // Unlike the relation search, an empty query here is still sent to the node-scoped
                // search as an empty string.
                var queryResult = await tHdTicket.SuggestTicketsForNodeRelationAsync(string.IsNullOrEmpty(model.Query) ? string.Empty : model.Query, nodeId, source.Token);
                var suggests = new List<TicketsTileModel>();

                foreach (var item in queryResult)
                {
                    suggests.Add(TicketsTileModel.GetTileFromDynamic(item, Url));
                }

                return Json(suggests);
            }

            if (model.Type == "value")
            {
                var suggests = new List<SuggestUserOrGroupModel>();
                return Json(suggests);
            }
            throw new Infrastructure.CustomHttpException(System.Net.HttpStatusCode.BadRequest, string.Format("Unrecognized request type {0}", model.Type));
        }
    }
}

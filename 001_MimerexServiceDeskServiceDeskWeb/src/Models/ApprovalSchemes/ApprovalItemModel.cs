/*
 * Data access for the items of an approval scheme: saving an item after normalising its flags by
 * item type, deleting items with their dependent ticket rows, reordering them, checking whether
 * tickets reference them, and listing the ticket states that use a scheme. Every query runs on a
 * connection from ConnectionScope.Get() and passes scope.Transaction, but only MoveItems begins
 * and commits a transaction itself. Items in one scheme are ranked by iApprovalSchemaItemOrder: an
 * insert appends at count+1, a delete shifts the later items down to close the gaps, and a move
 * swaps an item with its neighbour.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ApprovalSchemes
{
    /// <summary>
    /// Adds static persistence helpers to the tApprovalSchemaItem row type; none of them use
    /// instance state.
    /// </summary>
    public class ApprovalItemModel : tApprovalSchemaItem
    {
        public static tApprovalSchemaItem GetItem(int itemId, int schemeId)
        {
            var item = GetApprovalItem(itemId);
            // A loaded item whose scheme id is 0 takes the caller's schemeId, so loading item 0
            // for scheme 7 yields an item bound to scheme 7.
            item.liApprovalSchemaItemApprovalSchemaId = item.liApprovalSchemaItemApprovalSchemaId == 0? schemeId : item.liApprovalSchemaItemApprovalSchemaId;

            return item;
        }
        /// <summary>
        /// Returns false and writes nothing when ApprovalItemType is not one of the five known
        /// strings; otherwise saves the item and returns true.
        /// </summary>
        public static bool CreateOrUpdate(tApprovalSchemaItem model)
        {
            // Each type sets its own flag and clears the fields that do not apply to it; the flags
            // it does not touch keep whatever values the model already holds.
            switch(model.ApprovalItemType)
            {
                case "Group":
                    model.sCustom = string.Empty;
                    model.IsGroupItem = true;
                    break;
                case "Custom":
                    model.liApprovalSchemaItemAuthorityRoleId = null;
                    model.OnlyRequesterOrHisManager = false;
                    model.IsCustomItem = true;
                    break;
                case "Requester":
                    model.AuthorityRequester = true;
                    break;
                case "Manager":
                    model.bApprovalSchemaItemAuthorityManagerOfUser = true;
                    break;
                case "TopManager":
                    model.bApprovalSchemaItemAuthorityRootManagerOfUser = true;
                    break;
                default:
                    return false;
            }
            // Requester, Manager and TopManager items carry no role, custom text,
            // requester-or-manager restriction or auto-approval, so these are reset unless the
            // model is flagged as a group or custom item.
            if (!model.IsGroupItem && !model.IsCustomItem)
            {
                model.liApprovalSchemaItemAuthorityRoleId = null;
                model.OnlyRequesterOrHisManager = false;
                model.sCustom = string.Empty;
                model.AutoApproveByRequester = false;
            }
            using (var scope = ConnectionScope.Get())
            {
                // A nonzero id marks an existing row to update; 0 means a new row.
                if (model.iApprovalSchemaItemId != 0)
                {
                    scope.Connection.Update(model, scope.Transaction);
                }
                else
                {
                    // New items are appended at the end, so if the scheme already has 3 items the
                    // new one gets order 4.
                    int itemCountInSchema = scope.Connection.Query<int>("select COUNT(iApprovalSchemaItemId) from tApprovalSchemaItem where liApprovalSchemaItemApprovalSchemaId = @schemaId"
                                                                            , new { schemaId = model.liApprovalSchemaItemApprovalSchemaId }, scope.Transaction).FirstOrDefault();
                    model.iApprovalSchemaItemOrder = itemCountInSchema + 1;
                    scope.Connection.Insert(model, scope.Transaction);
                }
                return true;
            }
        }
        /// <summary>
        /// ids and orders are comma-separated lists; an empty id list returns before any database
        /// work.
        /// </summary>
        public static void DeleteItems(string ids, string orders)
        {
            List<int> itemsId = ids.ToIntList();
            if (itemsId.Count() == 0)
                return;
            using (var scope = ConnectionScope.Get())
            {
                // The scheme is read from the first id only, and the later order shifts are
                // limited to that scheme.
                var schemeId = scope.Connection.ExecuteScalar<int>("select liApprovalSchemaItemApprovalSchemaId from tApprovalSchemaItem where iApprovalSchemaItemId=@itemId"
                    , new { itemId = itemsId.First() }, scope.Transaction);
                // Rows that point at the items go first: display events of the ticket approval
                // items built from them, then those ticket approval items, then the scheme items
                // themselves.
                scope.Connection.Execute(@"delete from PersonEventDisplay where TicketApprovalItemId in 
                                        (SELECT iHdTicketApprovalItemId from tHdTicketApprovalItem WHERE liHdTicketApprovalItemApprovalSchemaItemId in @itemIds)"
                                        , new { itemIds = itemsId }, scope.Transaction);
                scope.Connection.Execute("delete from tHdTicketApprovalItem where liHdTicketApprovalItemApprovalSchemaItemId in @itemIds", new { itemIds = itemsId }, scope.Transaction);
                scope.Connection.Execute("delete from tApprovalSchemaItem where iApprovalSchemaItemId in @itemIds", new { itemIds = itemsId }, scope.Transaction);
                // Each removed position lowers every later order by one, working from the last
                // listed position. With orders 1..5 and "2,4" removed, 4 goes first (5 becomes 4),
                // then 2 (3 and 4 become 2 and 3), leaving 1,2,3. Going forwards would leave a
                // gap: 1,2,4.
                foreach (var order in orders.Split(',').Reverse())
                {
                    scope.Connection.Execute("update tApprovalSchemaItem set iApprovalSchemaItemOrder = iApprovalSchemaItemOrder - 1 where iApprovalSchemaItemOrder > @order and liApprovalSchemaItemApprovalSchemaId=@schemaId",
                                                        new { order, schemaId = schemeId }, scope.Transaction);
                }
            }
        }
        /// <summary>
        /// Each id swaps order with its neighbour in the same scheme. The neighbour is found by
        /// order value, so the sequence in which the ids are handled matters.
        /// </summary>
        public static void MoveItems(bool down, string ids)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                if (down)
                {
                    // Moving down goes through the ids from last to first so the lowest selected
                    // item makes room first. A=2, B=3, C=4 with "A,B" moved down: B swaps with C
                    // (C=3, B=4), then A swaps with C, giving C=2, A=3, B=4.
                    foreach (var id in ids.Split(',').Reverse())
                    {
                        scope.Connection.Query(@"
    Update tApprovalSchemaItem
        Set iApprovalSchemaItemOrder=iApprovalSchemaItemOrder-1
            Where iApprovalSchemaItemOrder=(Select iApprovalSchemaItemOrder+1 From tApprovalSchemaItem where iApprovalSchemaItemId=@itemId) 
            and liApprovalSchemaItemApprovalSchemaId = (select liApprovalSchemaItemApprovalSchemaId from tApprovalSchemaItem where iApprovalSchemaItemId=@itemId)
    Update tApprovalSchemaItem
        Set iApprovalSchemaItemOrder=iApprovalSchemaItemOrder+1
            Where iApprovalSchemaItemId=@itemId
    ", new { itemId = id }, scope.Transaction, true);
                    }
                    scope.CommitTransaction();
                    return;
                }
                // Moving up keeps the given order, so the topmost selected item moves first and
                // the others follow into the space it leaves.
                foreach (var id in ids.Split(','))
                {
                    scope.Connection.Query(@"
    Update tApprovalSchemaItem
        Set iApprovalSchemaItemOrder=iApprovalSchemaItemOrder+1
            Where iApprovalSchemaItemOrder=(Select iApprovalSchemaItemOrder-1 From tApprovalSchemaItem where iApprovalSchemaItemId=@itemId)
            and liApprovalSchemaItemApprovalSchemaId = (select liApprovalSchemaItemApprovalSchemaId from tApprovalSchemaItem where iApprovalSchemaItemId=@itemId)
    Update tApprovalSchemaItem
        Set iApprovalSchemaItemOrder=iApprovalSchemaItemOrder-1
            Where iApprovalSchemaItemId=@itemId
    ", new { itemId = id }, scope.Transaction, true);
                }
                scope.CommitTransaction();
            }
        }
        /// <summary>
        /// True when at least one ticket approval item was created from any of the given scheme
        /// items.
        /// </summary>
        public static bool ApprovalItemsHaveHistory(string approvalItemIds)
        {
            var selectedApprovalItemIds = approvalItemIds.ToIntList();
            using (var scope = ConnectionScope.Get())
            {
                
                return scope.Connection.Query<bool>("SELECT CAST(CASE WHEN COUNT(*) > 0 THEN 1 ELSE 0 END AS bit) from tHdTicketApprovalItem where liHdTicketApprovalItemApprovalSchemaItemId in @itemIds"
                                                                        , new { itemIds = selectedApprovalItemIds }, scope.Transaction).FirstOrDefault();
            }
        }
    }
    /// <summary>
    /// Carries flags and counts for rendering the item list: the scheme id, which controls to show
    /// and how many items are selected.
    /// </summary>
    public class ApprovalItemsHelper
    {
        public int ApprovalSchemeId { get; set; }
        public bool ShowEdit { get; set; }
        public bool ShowUpArrow { get; set; }
        public bool ShowDownArrow { get; set; }
        public int SelectedCount { get; set; }
    }
    public class ApprovalSchemeUsedInProcesses
    {
        public string Process { get; set; }
        public string State { get; set; }
        /// <summary>
        /// Lists the ticket states that use the scheme, are approval states and are not removed.
        /// The left join keeps a state even without a matching ticket type, in which case Process
        /// is null. The column aliases Process and State map onto the properties.
        /// </summary>
        public static ICollection<ApprovalSchemeUsedInProcesses> GetProcessesSchemaIsUsedIn(int schemaId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<ApprovalSchemeUsedInProcesses>(
@"SELECT TT.TicketType Process, TicketState State
FROM  TicketState TS
left join TicketType TT on TS.TicketTypeId = TT.id
WHERE ApprovalSchemaId IS NOT NULL and TS.ApprovalSchemaId = @schemaId and TS.Removed is null and TS.IsApprovalState = 1
", new { schemaId }, scope.Transaction).ToList();
            }
        }
        /// <summary>
        /// Formats the pair as "Process/State", for example "Incident/Awaiting approval".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}/{1}", Process, State);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A step of an approval schema: who approves (a group, the requester, the requester's
    /// manager or top manager, or a custom step handled by its own page), in order.
    /// </summary>
    [Table("dbo.tApprovalSchemaItem")]
    public class tApprovalSchemaItem
    {
        [Key]
        public virtual int iApprovalSchemaItemId { get; set; }
        public virtual int liApprovalSchemaItemApprovalSchemaId { get; set; }
        public virtual int iApprovalSchemaItemOrder { get; set; }
        public virtual int? liApprovalSchemaItemAuthorityRoleId { get; set; }
        public virtual bool bApprovalSchemaItemAuthorityManagerOfUser { get; set; }
        public virtual bool bApprovalSchemaItemAuthorityRootManagerOfUser { get; set; }
        public virtual double? nExpirationHours { get; set; }
        public virtual string sCustom { get; set; }
        public virtual string sApprovalSchemaItemCustomUrl { get; set; }
        public virtual bool AutoApproveByRequester { get; set; }
        public virtual bool AuthorityRequester { get; set; }
        public virtual bool OnlyRequesterOrHisManager { get; set; }

        /// <summary>The kind of approver chosen in the step form: Group, Custom, Requester, Manager or TopManager.</summary>
        [Computed]
        public string ApprovalItemType { get; set; }
        [Computed]
        public bool IsGroupItem { get; set; }
        [Computed]
        public bool IsCustomItem { get; set; }

        /// <summary>The step (a new one when id is 0 or unknown), with its approver kind set.</summary>
        public static tApprovalSchemaItem GetApprovalItem(int itemId)
        {
            tApprovalSchemaItem item = null;
            if (itemId != 0)
                using (ScopeInfo scope = ConnectionScope.Get())
                    item = scope.Connection.Get<tApprovalSchemaItem>(itemId, scope.Transaction);
            item = item ?? new tApprovalSchemaItem();
            if (item.iApprovalSchemaItemId == 0)
                return item;
            item.IsGroupItem = item.liApprovalSchemaItemAuthorityRoleId != null;
            item.IsCustomItem = !string.IsNullOrEmpty(item.sCustom);
            item.ApprovalItemType = item.IsGroupItem ? "Group"
                : item.IsCustomItem ? "Custom"
                : item.AuthorityRequester ? "Requester"
                : item.bApprovalSchemaItemAuthorityManagerOfUser ? "Manager"
                : item.bApprovalSchemaItemAuthorityRootManagerOfUser ? "TopManager" : null;
            return item;
        }

        public static IEnumerable<tApprovalSchemaItem> GetItemsForSchema(int schemaId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tApprovalSchemaItem>(
                    "SELECT * FROM tApprovalSchemaItem WHERE liApprovalSchemaItemApprovalSchemaId = @schemaId ORDER BY iApprovalSchemaItemOrder",
                    new { schemaId }, scope.Transaction).ToList();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A link of a ticket with an object (asset); a removed link keeps its row with Removed set.
    /// </summary>
    [Table("dbo.TicketNode")]
    public class TicketNode
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int TicketId { get; set; }
        public virtual int NodeId { get; set; }
        public virtual DateTime? Created { get; set; }
        public virtual int? CreatedByPersonId { get; set; }
        public virtual DateTime? Removed { get; set; }
        public virtual int? RemovedByPersonId { get; set; }

        /// <summary>
        /// The ticket's links that are not removed.
        /// </summary>
        public static List<TicketNode> GetNodes(int ticketId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<TicketNode>(
                    "SELECT * FROM TicketNode WHERE TicketId = @ticketId AND Removed IS NULL ORDER BY NodeId",
                    new { ticketId }, scope.Transaction).ToList();
            }
        }

        /// <summary>
        /// Ids of the objects linked to the ticket (links not removed), separated by commas.
        /// </summary>
        public static string GetNodesInCommaString(int ticketId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return string.Join(",", scope.Connection.Query<int>(
                    "SELECT NodeId FROM TicketNode WHERE TicketId = @ticketId AND Removed IS NULL ORDER BY NodeId",
                    new { ticketId }, scope.Transaction));
            }
        }

        /// <summary>
        /// Makes the ticket's objects those of the comma-separated id list: links of objects not in
        /// the list are removed (by the current person), objects of the list not linked yet are
        /// linked. An empty list removes every link.
        /// </summary>
        public static void CreateAndRemoveNonExistingNodes(int ticketId, string nodeIds)
        {
            var wanted = (nodeIds ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => int.TryParse(id.Trim(), out int nodeId) ? nodeId : 0)
                .Where(nodeId => nodeId > 0)
                .Distinct()
                .ToList();
            int personId = PersonPrincipal.CurrentPersonId;

            using (var scope = ConnectionScope.Get())
            {
                List<int> linked = scope.Connection.Query<int>(
                    "SELECT NodeId FROM TicketNode WHERE TicketId = @ticketId AND Removed IS NULL",
                    new { ticketId }, scope.Transaction).ToList();

                var toRemove = linked.Except(wanted).ToList();
                if (toRemove.Any())
                    API.SD.Relation.RemoveWithObjectsByIds(ticketId, toRemove, personId, ignoreMissing: true);

                foreach (int nodeId in wanted.Except(linked))
                    API.SD.Relation.CreateWithObject(ticketId, nodeId, personId, ignoreExisting: true);
            }
        }
    }
}

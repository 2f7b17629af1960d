using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// An object (tblNode) linked to a ticket; a removed link keeps its row with Removed set.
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
        public static IEnumerable<TicketNode> GetNodes(int ticketId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<TicketNode>("SELECT * FROM TicketNode WHERE TicketId = @ticketId AND Removed IS NULL ORDER BY NodeId",
                    new { ticketId }, scope.Transaction).ToList();
            }
        }

        /// <summary>
        /// Ids of the ticket's objects, separated by commas.
        /// </summary>
        public static string GetNodesInCommaString(int ticketId)
        {
            return string.Join(",", GetNodes(ticketId).Select(n => n.NodeId));
        }

        /// <summary>
        /// Makes the ticket's objects those of the comma-separated list: links the new ones and
        /// removes the links of the objects the list no longer holds.
        /// </summary>
        public static void CreateAndRemoveNonExistingNodes(int ticketId, string objects)
        {
            var wanted = (objects ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => int.Parse(x.Trim())).Distinct().ToList();
            var current = GetNodes(ticketId).Select(n => n.NodeId).ToList();
            int personId = PersonPrincipal.CurrentPersonId;

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                foreach (int nodeId in wanted.Except(current))
                {
                    API.SD.Relation.CreateWithObject(ticketId, nodeId, personId, true);
                }
                var gone = current.Except(wanted).ToList();
                if (gone.Count > 0)
                {
                    API.SD.Relation.RemoveWithObjectsByIds(ticketId, gone, personId, true);
                }
            }
        }
    }
}

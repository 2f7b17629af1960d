/*
 * Holds the optional identifiers a diary entry can point to, plus a rowClass string and two
 * removal flags; any id left unset stays null, while the two bool flags fall back to false.
 */
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class DiaryParams
    {
        public int? actId { get; set; }

        public int? personId { get; set; }

        public int? personCreateId { get; set; }

        public string rowClass { get; set; }

        public int? approvalId { get; set; }

        public int? slaAlertId { get; set; }

        public int? approvalItemId { get; set; }

        public int? relationId { get; set; }

        public int? ticketChangeId { get; set; }

        public int? ticketId { get; set; }

        public bool relationRemoved { get; set; }

        public int? ticketNodeId { get; set; }

        public bool ticketNodeRemoved { get; set; }
    }
}

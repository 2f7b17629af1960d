/*
 * Holds a comma-free string field of SLA ids plus one separate SLA id; the one-argument
 * constructor fills only the string.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas
{
    public class ReplaceSlaModel
    {
        public string SlaIds { get; set; }
        public int ModelSlaId { get; set; }

        public ReplaceSlaModel()
        {
        }

        public ReplaceSlaModel(string slaIds)
        {
            SlaIds = slaIds;
        }
    }
}

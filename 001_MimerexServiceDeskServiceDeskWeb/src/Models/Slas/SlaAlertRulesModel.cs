/*
 * Pairs the alert rules grid of one SLA with that SLA's id and a display name read from the
 * database.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas
{
    public class SlaAlertRulesModel
    {
        public SlaAlertRulesGrid Grid;

        public int SlaId { get; set; }
        /// <summary>
        /// Looked up through tSla on every read, so each access of SlaName runs a new query.
        /// </summary>
        public string SlaName => tSla.GetWithoutLoc(SlaId).sSla;


        public SlaAlertRulesModel(int slaId)
        {
            Grid = new SlaAlertRulesGrid(slaId);
            SlaId = slaId;
        }
    }
}

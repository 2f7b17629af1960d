/*
 * Turns a numeric health id into icon classes plus a tooltip; the using static line brings the
 * nested Health enum into scope.
 */
using static Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.ObjectHealthViewModel;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class ObjectHealthViewModel
    {
        public enum Health
        {
            Ok = 1,
            Change = 2,
            Incident = 3,
            LinkedIncident = 4,
            CriticalIncident = 5
        }
        
        /// <summary>
        /// There is no parameterless constructor, so callers must always supply both the id and the
        /// tooltip.
        /// </summary>
        public ObjectHealthViewModel(int id, string tooltip)
        {
            Id = id;
            Tooltip = tooltip;

            // Ok maps to green, Change and Incident to yellow, LinkedIncident and CriticalIncident
            // to red; any other id, such as 0 or 6, returns early and leaves IconClass null.
            switch (id)
            {
                default:
                    return;
                case (int)Health.Ok:
                    IconClass = "CompletedSolid health__icon-green";
                    return;
                case (int)Health.Change:
                    IconClass = "SyncStatusSolid health__icon-yellow";
                    return;
                case (int)Health.Incident:
                    IconClass = "AlertSolid health__icon-yellow";
                    return;
                case (int)Health.LinkedIncident:
                    IconClass = "AlertSolid health__icon-red";
                    return;
                case (int)Health.CriticalIncident:
                    IconClass = "StatusErrorFull health__icon-red";
                    return;
            }
        }

        public string IconClass { get; set; }

        public string Tooltip { get; set; }
            
        public int Id { get; set; }
        }
}

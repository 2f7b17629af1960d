/*
 * Builds the list of script templates offered for new scripts, in a fixed order. Feature-specific
 * templates are added only when the matching custom-apps activation is on.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public static class ScriptTemplates
    {
        public static IEnumerable<ScriptTemplate> Templates
        {
            get
            {
                // A new list and new template objects are built on every read of Templates, so
                // callers never share instances.
                var lst = new List<ScriptTemplate>();

                var isSdActivated = ActivationHelper.IsSdCustomAppsActivated;
                var isAmActivated = ActivationHelper.IsAmCustomAppsActivated;

                lst.Add(new EmptyScriptTemplate());
                lst.Add(new LibCodeScriptTemplate());
                lst.Add(new EntityCommandScriptTemplate());
                lst.Add(new GeneralCommandScriptTemplate());

                // With neither activation six templates are returned, and with both, twelve. The
                // service-desk and asset groups sit between the general entries and the periodic
                // and tab entries.
                if (isSdActivated)
                {
                    lst.Add(new TicketAutoActionScriptTemplate());
                    lst.Add(new ActAutoActionScriptTemplate());
                    lst.Add(new TicketApprovalAutoActionScriptTemplate());
                    lst.Add(new MailMessageAutoActionScriptTemplate());
                }

                if (isAmActivated)
                {
                    lst.Add(new ObjectPropertyAutoActionScriptTemplate());
                    lst.Add(new ObjectMoveAutoActionScriptTemplate());
                }

                lst.Add(new PeriodicActionScriptTemplate());
                lst.Add(new TabScriptTemplate());

                return lst;
            }
        }
    }
}

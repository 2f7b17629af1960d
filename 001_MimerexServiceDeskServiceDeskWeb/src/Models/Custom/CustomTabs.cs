/*
 * Gathers the custom tabs shown for an entity and resolves the tab a request names. GetTabs
 * returns an empty list when apps are disabled; otherwise it asks the custom apps API on behalf of
 * the current person. GetCustomActiveTab reuses GetTabs, so each lookup fetches the whole tab list
 * again.
 */
using Mimerex.API.Common.Exceptions;
using Mimerex.API.Common.Model.CustomApps;
using Mimerex.API.Common.Model.CustomApps.Requests;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Custom
{
    public class CustomTabs
    {
        public static IEnumerable<EntityTabShowResult> GetTabs(Entity entity, int entityId)
        {
            List<EntityTabShowResult> tabs = new List<EntityTabShowResult>();
            // When apps are off nothing is fetched and the empty list is returned, so
            // GetCustomActiveTab then rejects every id.
            if (Mimerex.Apps.Apps.AreAppsEnabled)
            {
                // A CustomAppsWebServiceNotAvailableException is swallowed. The caller then gets
                // whatever tabs were collected before the failure, possibly none, instead of an
                // error.
                try
                {
                    // Ticket views come first and are converted to tabs; entity tabs, fetched for
                    // any entity type, are appended after them.
                    if (entity == Entity.Ticket)
                    {
                        tabs.AddRange(API.SD.CustomApps.GetTicketCustomViews(new GetCustomTicketViewRequest()
                        {
                            TicketId = entityId,
                            PersonId = PersonPrincipal.CurrentPersonId
                        })?.Select(x => EntityTabShowResult.ViewDescToShowTab(x)).ToList());
                    }
                    tabs.AddRange(API.Common.CustomApps.GetEntityCustomTabs(new GetCustomEntityTabRequest()

                    {
                        Entity = entity,
                        EntityId = entityId,
                        PersonId = PersonPrincipal.CurrentPersonId
                    }));
                }
                catch (Mimerex.API.Common.Exceptions.CustomAppsWebServiceNotAvailableException)
                {
                }
            }
            return tabs;
        }

        public static CustomViewTabModel GetCustomActiveTab(string activeTab, Entity entity, int entityId)
        {
            // Example: "CustomView-abc" yields the id "abc", which is matched against each tab's
            // Id. A missing prefix or no matching tab raises a BadRequest CustomHttpException.
            if (activeTab.StartsWith("CustomView-"))
            {
                string customTabId = activeTab.Substring("CustomView-".Length);
                var tab = GetTabs(entity, entityId).FirstOrDefault(V => V.Id == customTabId);
                if (tab == null) throw new CustomHttpException(HttpStatusCode.BadRequest);
                return new CustomViewTabModel(tab);
            }
            else throw new CustomHttpException(HttpStatusCode.BadRequest);
        }
    }
}

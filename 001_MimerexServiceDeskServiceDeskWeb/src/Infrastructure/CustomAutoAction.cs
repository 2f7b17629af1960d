/*
 * Collects the names of changed properties for one entity and acting person, then notifies Custom
 * Apps through CallCustomApps. Callers construct it with the ids, add property names, and call
 * CallCustomApps with the service that matches the change. Nothing is sent while
 * Apps.Apps.AreAppsEnabled is false. Change notifications are also skipped when no property was
 * added, while the act-removed notification needs none. Property names travel as one comma-joined
 * string.
 */
using Mimerex.API.Common.Model.CustomApps.Requests;
using Mimerex.API.SD;
using Mimerex.Apps;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    /// <summary>
    /// =Class for call "OnTicketChanged, OnActChanged, OnActRemoved, OnAssetChanged, ... Custom Apps methods"
    /// </summary>
    public class CustomAutoAction
    {
        /// <summary>
        /// Keeps insertion order without filtering duplicates; null and empty names are never
        /// added.
        /// </summary>
        protected List<string> Properties;
        protected int EntityId { get; set; }
        protected int PersonId { get; set; }

        /// <summary>
        /// Selects the callback CallCustomApps invokes; EntityId is sent as a ticket id for
        /// OnTicketChange and as an act id for the two act services.
        /// </summary>
        public enum Service { OnTicketChange, OnActChange, OnActRemove };

        public CustomAutoAction(int entityId, int personId)
        {
            Properties = new List<string>();
            PersonId = personId;
            EntityId = entityId;
        }

        /// <summary>
        /// Add property to list of changed properties
        /// </summary>
        public void AddProperty(string property)
        {
            if (!String.IsNullOrEmpty(property))
            {
                Properties.Add(property);
            }
        }
        /// <summary>
        /// Check if list of properties is not empty
        /// </summary>
        public bool HasProperties()
        {
            if (Properties.Count == 0) return false;
            return true;
        }
        /// <summary>
        /// Add property to list of changed properties
        /// </summary>
        public void AddProperty(IEnumerable<string> properties)
        {
            if (properties != null)
            {
                Properties.AddRange(properties.Where(item => !String.IsNullOrEmpty(item)));
            }
        }

        /// <summary>
        /// Get list of changed properties
        /// </summary>
        public string GetProperties()
        {
            // Needs at least one property, because Aggregate without a seed throws
            // InvalidOperationException on an empty list; CallCustomApps checks HasProperties
            // first. Example: Status and Priority give "Status,Priority".
            return Properties.Aggregate((item1, item2) => item1 + "," + item2);
        }

        /// <summary>
        /// Call part of Custom Apps. item (Ticket|Change|Remove)
        /// </summary>
        public void CallCustomApps(Service service)
        {
            if (Apps.Apps.AreAppsEnabled)
            {
                switch (service)
                {
                    //Call OnTicketChanged method
                    case Service.OnTicketChange:
                        if (HasProperties())
                        {
                            var ticket = new OnTicketChangedRequest
                            {
                                TicketId = EntityId,
                                PersonId = PersonId,
                                Properties = GetProperties()
                            };
                            CustomApps.OnTicketChanged(ticket);
                        }
                        break;

                    //Call OnActChanged method
                    case Service.OnActChange:
                        if (HasProperties())
                        {
                            var act = new OnActChangedRequest
                            {
                                ActId = EntityId,
                                PersonId = PersonId,
                                Properties = GetProperties()
                            };
                            CustomApps.OnActChanged(act);
                        }
                        break;

                    //Call OnActRemoved method
                    case Service.OnActRemove:
                        var request = new OnActRemovedRequest { ActId = EntityId, PersonId = PersonId };
                        CustomApps.OnActRemoved(request);
                        break;
                }
            }
        }
    }
}

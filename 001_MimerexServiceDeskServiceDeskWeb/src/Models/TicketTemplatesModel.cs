/*
 * Backs the ticket template views: an instance carries a grid of templates, optionally scoped to
 * one object whose node name is looked up, plus whether advanced workflows are activated. Static
 * methods remove or restore templates by id. Removal has two stages: a live template is first
 * marked removed with a UTC timestamp and the current person, and a template already marked
 * removed is deleted outright along with its column values. Both static methods run every id
 * inside one transaction, so an exception on any id rolls back the whole batch and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.TicketTemplates;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class TicketTemplatesModel
    {
        public bool AdvancedWorkflowsActivated
        {
            get { return ActivationHelper.IsSDAdvancedWorkflowActivated; }
        }

        public TicketTemplatesGrid Grid;

        /// <summary>
        /// Created for each model instance; only the objectId constructor uses it, to resolve the
        /// node name stored in Object.
        /// </summary>
        private IObjectService nodeService = new ObjectService();

        /// <summary>
        /// Unscoped view: the grid is built without an object id, and Object is set to an empty
        /// string rather than left null.
        /// </summary>
        public TicketTemplatesModel()
        {
            this.Grid = new TicketTemplatesGrid();
            this.Object = "";
        }

        public TicketTemplatesModel(int objectId)
        {
            this.Grid = new TicketTemplatesGrid(objectId);
            this.Object = nodeService.GetNodeName(objectId);
        }

        public string Object { get; set; }

        /// <summary>
        /// Returns false when at least one id was skipped because a section still names it as its
        /// default template; the other ids in the list are still processed. An id listed twice goes
        /// through both stages in one call: the first pass marks it removed, and the second pass
        /// sees RemovedDate set and deletes it.
        /// </summary>
        internal static bool Delete(List<int> ids)
        {
            bool canAllDelete = true;
            using (ScopeInfo cs = ConnectionScope.Get())
            {
                cs.BeginTransaction();
                try
                {
                    foreach (var templateId in ids)
                    {
                        int? sectionTemplateId;
                        sectionTemplateId = null;
                        // Any matching row blocks both stages of removal for this template.
                        sectionTemplateId = cs.Connection.Query<int?>(@"
                            SELECT TOP 1 DefaultTicketTemplateId FROM tHdSection WHERE DefaultTicketTemplateId = @templateId", new { templateId }, cs.Transaction).FirstOrDefault();

                        if (sectionTemplateId != null)
                        {
                            canAllDelete = false;
                        }
                        else
                        {
                            var ticketTemplate = cs.Connection.Get<TicketTemplate>(templateId, cs.Transaction);
                            if (ticketTemplate.RemovedDate == null)
                            {
                                ticketTemplate.RemovedDate = DateTime.UtcNow;
                                ticketTemplate.RemovedByPersonId = PersonPrincipal.CurrentPersonId;
                                cs.Connection.Update(ticketTemplate, cs.Transaction);
                            }
                            else
                            {
                                // The template's column values are removed before the template row
                                // itself, inside the same transaction.
                                cs.Connection.Query("delete from TicketTemplateColumnValue where TicketTemplateId = @id", new { id = templateId }, cs.Transaction);
                                cs.Connection.Delete(ticketTemplate, cs.Transaction);
                            }
                        }
                    }

                    cs.CommitTransaction();
                }
                catch (Exception)
                {
                    cs.RollbackTransaction();
                    throw;
                }
            }
            return canAllDelete;
        }

        internal static void Restore(List<int> idList)
        {
            using (ScopeInfo cs = ConnectionScope.Get())
            {
                cs.BeginTransaction();
                try
                {
                    foreach (var templateId in idList)
                    {
                        var ticketTemplate = cs.Connection.Get<TicketTemplate>(templateId, cs.Transaction);
                        // Templates not marked removed are left untouched, so restoring a live
                        // template changes nothing.
                        if (ticketTemplate.RemovedDate != null)
                        {
                            ticketTemplate.RemovedDate = null;
                            ticketTemplate.RemovedByPersonId = null;
                            cs.Connection.Update(ticketTemplate, cs.Transaction);
                        }
                    }

                    cs.CommitTransaction();
                }
                catch (Exception)
                {
                    cs.RollbackTransaction();
                    throw;
                }
            }
        }
    }
}

/*
 * Builds the header of a ticket detail view: the strip of tabs and which of them is active.
 * LoadHeader stores the ticket, creates the header summary, fills Tabs, and only then calls
 * SetActiveTab, which looks the requested tab up in Tabs. Communication, general and workflow tabs
 * are always added. Relations, objects, approvals and assistant tabs are added only when the
 * ticket's Show flags allow them, followed by one tab per custom view. Every tab links to
 * Ticket/Index with the ticket id and tab name, and adds the workflow flag and log mode only where
 * GetTabUrl needs them.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Web.Mvc;
using System.Web;
using static Mimerex.API.SD.Act;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Custom;
using Mimerex.API.Common.Model.CustomApps;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.Ticket.Detail
{
    public class TicketHeaderDetailModel : DetailBaseHeaderModel
    {
        public TicketDetailsModel TicketModel { get; set; }
        /// <summary>
        /// A value of 1 is the default and is left out of tab links. Any other value is written
        /// into each link so that it survives a switch between tabs.
        /// </summary>
        public int UseCustomWorkflow { get; set; }

        #region Methods

        public void LoadHeader(TicketDetailsModel ticketModel, string tab, int useCustomWorkflow = 1)
        {
            TicketModel = ticketModel;
            this.Id = ticketModel.iHdTicketId;
            this.UseCustomWorkflow = useCustomWorkflow;
            this.Header = new TicketDetailHeaderModel(TicketModel);
            this.Tabs = this.LoadTabs();

            SetActiveTab(tab);
        }

        public override List<DetailBaseTabModel> LoadTabs()
        {
            DetailBaseTabModel communicationTab = null;
            // This search icon is shared by the communication tab and all of its log-mode entries.
            // The variable is reused further down for the objects tab's icon.
            TabIcon oil = new TabIcon() { Description = Localization.FindInLog, HandlerName = "communication-search-button", Name = "Search" };

            // The roles are combined as flags. A person holding any of the section roles, ticket
            // solver or approval authority gets the communication tab with a submenu of log views.
            // Everyone else gets a plain tab fixed to Communication mode.
            if (PersonPrincipal.CurrentPerson.HaveTicketRole(this.Id, TicketModel.liHdTicketHdSectionId, tPerson.TicketRoles.SectionSolver|tPerson.TicketRoles.SectionOperator|tPerson.TicketRoles.SectionManager|tPerson.TicketRoles.SectionReader|tPerson.TicketRoles.TicketSolver|tPerson.TicketRoles.TicketApprovalAuthority)) {
                // The main tab's link and mode follow the ticket's current LogMode, so the tab
                // reopens on the log view already chosen.
                communicationTab = new DetailBaseTabModel("communication", Localization.LogCommunication, GetTabUrl(this.Id, tab: "communication", useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketModel.LogMode), TicketModel.LogMode, oil)
                    { SingleTab = false, TabClass = "communication-tab" };
                // The submenu has five log views, each linking with its own mode, then a divider
                // and two script entries. SetActiveTab later finds the divider by its type and the
                // expand-all entry by the class "expand-collapse-all", so both must keep those
                // values.
                communicationTab.ChildTabs = new List<DetailBaseTabModel>()
                {
                    new DetailBaseTabModel("communication", Localization.LogCommunication, GetTabUrl(this.Id, tab: "communication", useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketLogMode.Communication), TicketLogMode.Communication, oil),
                    new DetailBaseTabModel("communication", Localization.Important2, GetTabUrl(this.Id, tab: "communication", useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketLogMode.Important), TicketLogMode.Important, oil),
                    new DetailBaseTabModel("communication", Localization.Requester, GetTabUrl(this.Id, tab: "communication", useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketLogMode.Portal), TicketLogMode.Portal, oil),
                    new DetailBaseTabModel("communication", Localization.Attachments, GetTabUrl(this.Id, tab: "communication", useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketLogMode.Attachments), TicketLogMode.Attachments, oil),
                    new DetailBaseTabModel("communication", Localization.LogDetailed, GetTabUrl(this.Id, tab: "communication", useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketLogMode.DetailedLog), TicketLogMode.DetailedLog, oil),
                    new DetailBaseTabModel(TabType.Divider),
                    new DetailBaseTabModel(TabType.Function, Localization.ExpandAll, "expandCollapseAll();", "expand-collapse-all"),
                    new DetailBaseTabModel(TabType.Function, Localization.FindInLog, "return;", "communication-search-button")
                };
            }
            else
            {
                // This tab has no child tabs, so SetActiveTab will reset the ticket's LogMode to
                // Communication.
                communicationTab = new DetailBaseTabModel("communication", Localization.LogCommunication, GetTabUrl(this.Id, tab: "communication", useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketLogMode.Communication), TicketLogMode.Communication);
            }
            DetailBaseTabModel generalTab = new DetailBaseTabModel("general", Localization.General, GetTabUrl(this.Id, tab: "general", useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketLogMode.Communication));
            DetailBaseTabModel workflowTab = new DetailBaseTabModel("workflow", Localization.Workflow, GetTabUrl(this.Id, tab: "workflow", useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketLogMode.Communication));
            List<DetailBaseTabModel> tabs = new List<DetailBaseTabModel>()
            {
                communicationTab,
                generalTab,
                workflowTab
            };

            if (this.TicketModel.ShowRelationsTab)
            {
                // Optional tabs carry a TabCount badge. Here the count comes from
                // RelationsCount(false); the objects and approvals tabs below use their own
                // counts.
                DetailBaseTabModel relationTab = new DetailBaseTabModel("relations", Localization.Links, GetTabUrl(Id, tab: "relations", useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketLogMode.Communication)) { TabCount = TicketModel.RelationsCount(false) };
                tabs.Add(relationTab);
            }

            if (this.TicketModel.ShowObjectsTab)
            {
                oil = new TabIcon() { Description = Localization.OpenInNewTab, HandlerName = "objects-openInNewTab-button", Name = "OpenInNewTab" };

                DetailBaseTabModel objectsTab = new DetailBaseTabModel("objects", Localization.Objects, GetTabUrl(Id, tab: "objects", useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketLogMode.Communication), icon: oil) { TabCount = TicketModel.TicketNodesCount() };
                tabs.Add(objectsTab);
            }
            if (this.TicketModel.ShowApprovalsTab)
            {
                DetailBaseTabModel approvalsTab = new DetailBaseTabModel("approvals", Localization.ApprovalsTab, GetTabUrl(Id, tab: "approvals", useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketLogMode.Communication)) { TabCount = TicketModel.TicketApprovalItemsCount() };
                tabs.Add(approvalsTab);
            }
            if (TicketModel.ShowAssistantTab)
            {
                DetailBaseTabModel assistantTab = new DetailBaseTabModel("assistant", Localization.Assistant, GetTabUrl(Id, tab: "assistant", useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketLogMode.Communication));
                tabs.Add(assistantTab);
            }

            foreach (EntityTabShowResult customTab in CustomTabs.GetTabs(Entity.tHdTicket, Id))
            {
                // A custom view with Id 7 becomes the tab "CustomView-7". The content model sends
                // such names through its default case to CustomTabs.
                string customTabName = "CustomView-" + customTab.Id.ToString();
                tabs.Add(new DetailBaseTabModel(customTabName, customTab.Name, GetTabUrl(Id, tab: customTabName, useCustomWorkflow: this.UseCustomWorkflow, logMode: TicketLogMode.Communication)));
            }

            return tabs;
        }

        /// <summary>
        /// Only the communication tab adds logMode to its link, and useCustomWorkflow is added only
        /// when it is not 1. For example, Id 42, tab "general" and useCustomWorkflow 0 produce an
        /// Index link with id=42, tab=general, useCustomWorkflow=0. The parameter Id hides the
        /// property of the same name. The helper is built from HttpContext.Current, so this needs a
        /// live request.
        /// </summary>
        private string GetTabUrl(int Id, string tab, int useCustomWorkflow = 1, TicketLogMode logMode = TicketLogMode.Communication)
        {
            UrlHelper helper = new UrlHelper(HttpContext.Current.Request.RequestContext);
            if (tab != "communication")
            {
                if (useCustomWorkflow == 1)
                {
                    return helper.Action("Index", "Ticket", new { id = Id, tab = tab });
                }
                return helper.Action("Index", "Ticket", new { id = Id, tab = tab, useCustomWorkflow = useCustomWorkflow });
            }
            else
            {
                if (useCustomWorkflow == 1)
                {
                    return helper.Action("Index", "Ticket", new { id = Id, tab = tab, logMode = logMode });
                }
                return helper.Action("Index", "Ticket", new { id = Id, tab = tab, useCustomWorkflow = useCustomWorkflow, logMode = logMode });
            }
        }

        /// <summary>
        /// A null, empty or unlisted tab name falls back to "communication". For example,
        /// "approvals" falls back when ShowApprovalsTab left that tab out.
        /// </summary>
        private void SetActiveTab(string tab)
        {
            //set active tab
            this.ActiveTab = !string.IsNullOrEmpty(tab) && this.Tabs.Any(t => t.Name == tab) ? tab : "communication";

            //set active header and active menu
            this.Tabs.Map(t =>
            {
                // Map is used here only for its side effect on each tab. The true it returns is
                // not used.
                t.Active = t.Name == this.ActiveTab;
                return true;
            });

            // The communication tab is always added by LoadTabs, so this lookup finds it.
            DetailBaseTabModel communicationTab = Tabs.Where(t => t.Name == "communication").FirstOrDefault();

            if (communicationTab.ChildTabs != null)
            {
                if (ActiveTab == "communication")
                {
                    communicationTab.ChildTabs.Map(t =>
                    {
                        // When the communication tab is active, the child whose LogMode equals the
                        // ticket's LogMode is highlighted.
                        t.Active = t.LogMode == TicketModel.LogMode;
                        return true;
                    });
                }
                else
                {
                    // When another top-level tab is active, " hidden" is appended to the class of
                    // the divider and the expand-all entry. The log links and the search entry
                    // stay visible.
                    communicationTab.ChildTabs.Where(x => x.Type == TabType.Divider).FirstOrDefault().TabClass += " hidden";
                    communicationTab.ChildTabs.Where(x => x.TabClass == "expand-collapse-all").FirstOrDefault().TabClass += " hidden";
                }
            }
            else
            {
                 // A user who only has the plain tab cannot choose another log view, so the mode
                 // is forced back to Communication.
                 TicketModel.LogMode = TicketLogMode.Communication;
            }
        }
        #endregion
    }
}

using System.Web.Optimization;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Sass;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp
{
    public class BundleConfig
    {
        /// <summary>
        /// The site's style sheet (Sass, compiled with the system colour variables) and its script; the
        /// layout renders them with Styles.Render("~/Content/css") and Scripts.Render("~/bundles/site").
        /// </summary>
        public static void RegisterBundles(BundleCollection bundles)
        {
            bundles.Add(new CustomSassBundle("~/Content/css").Include("~/Content/site.scss"));
            // jQuery and bootstrap (npm: package.json copies them to Scripts/) before the site's own scripts.
            bundles.Add(new ScriptBundle("~/bundles/site").Include("~/Scripts/jQuery/jquery-3.7.0.js", "~/Scripts/bootstrap.js",
                "~/Scripts/site.js", "~/Scripts/navigation.js",
                // The grid's own client (every list's paging, sorting, filters, views, ...).
                "~/Scripts/grid.js",
                // The commands' functions, by area. Part 1: users, rights, SLAs, processes, tickets, knowledge, objects, ...
                "~/Scripts/users.js", "~/Scripts/rights.js", "~/Scripts/slas.js", "~/Scripts/processes.js", "~/Scripts/openingHours.js",
                "~/Scripts/receivedMessageRules.js", "~/Scripts/tickets.js", "~/Scripts/knowledge.js", "~/Scripts/news.js",
                "~/Scripts/swProfiles.js", "~/Scripts/assetCheck.js", "~/Scripts/objects.js",
                // Part 2: attachments, services, rights, attendance, templates, ...
                "~/Scripts/formAttachments.js", "~/Scripts/sectionsIndex.js", "~/Scripts/userOrRoleRights.js",
                "~/Scripts/attendance.js", "~/Scripts/knowledgeServices.js", "~/Scripts/ticketTemplatesIndex.js", "~/Scripts/personSettings.js",
                "~/Scripts/teamManagement.js", "~/Scripts/organizations.js", "~/Scripts/openingHoursIndex.js", "~/Scripts/ticketColumns.js",
                "~/Scripts/workflowStates.js", "~/Scripts/approvalSchemes.js", "~/Scripts/customItems.js", "~/Scripts/settingsSD.js",
                // Part 3: applications and scripts, the link diagram, the objects tree.
                "~/Scripts/applications.js", "~/Scripts/linkDiagram.js", "~/Scripts/objectsTree.js",
                // Part 3: servers, periodic alerts, profiles, acts, processes, print templates, the form editor, ...
                "~/Scripts/pageCommands.js", "~/Scripts/servers.js", "~/Scripts/periodicAlerts.js", "~/Scripts/profiles.js",
                "~/Scripts/acts.js", "~/Scripts/nodeSecurity.js", "~/Scripts/workLoads.js", "~/Scripts/printReportTemplates.js",
                "~/Scripts/softwareLicenseRights.js", "~/Scripts/sccmConnections.js", "~/Scripts/documentFolders.js",
                "~/Scripts/workflow.js", "~/Scripts/ticketTabs.js", "~/Scripts/ticketsDisplay.js", "~/Scripts/sectionsImport.js",
                "~/Scripts/objectDetailTabs.js", "~/Scripts/formEditor.js",
                // Part 4: the commands of CommandGroup.7 and 8 (detail.js first: what the others share).
                "~/Scripts/detail.js", "~/Scripts/amIcons.js", "~/Scripts/linkTypes.js", "~/Scripts/printPreview.js", "~/Scripts/myAsset.js",
                "~/Scripts/relatedTicketRules.js", "~/Scripts/propertyDefinitions.js", "~/Scripts/documents.js", "~/Scripts/objectDetail.js",
                "~/Scripts/products.js", "~/Scripts/softwareLicenses.js", "~/Scripts/dataQueries.js", "~/Scripts/webhooks.js",
                "~/Scripts/sectionSlas.js",
                // The commands for the tickets chosen in a list.
                "~/Scripts/ticketsMultiselect.js", "~/Scripts/groups.js", "~/Scripts/settings.js",
                // The detail pane of a list's chosen row, the performance meter's client half, the context menu of a grid
                // row and of a tree object.
                "~/Scripts/detailPane.js", "~/Scripts/performance.js", "~/Scripts/contextMenu.js"));
        }
    }
}

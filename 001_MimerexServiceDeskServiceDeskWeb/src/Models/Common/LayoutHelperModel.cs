/*
 * Small static helpers for the shared page layout. GridOptions reads the current route, and for
 * the ticket pages and the ticket search it looks up stored display settings to decide whether to
 * hide the grid header and status bar. PageTitle makes sure the application name appears in the
 * page title.
 */
using System;
using System.Linq;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.API.Common;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common
{
    public class LayoutHelperModel
    {
        public static (bool hideHeader, bool hideStateBar) GridOptions(HttpRequestBase requestBase)
        {
            bool _hideGridHeader = false;
            bool _hideGridStatusBar = false;
            // Both route values must exist; ToString on a missing value throws. They are
            // lowercased so the comparisons below ignore case.
            string controllerType = requestBase.RequestContext.RouteData.Values["controller"].ToString().ToLower();
            string actionType = requestBase.RequestContext.RouteData.Values["action"].ToString().ToLower();
            const string consoleGridRegistryPath = @"Software\ALC\Service Desk\Layout\";

            if (controllerType.Equals("tickets"))
            {
                if (actionType.Equals("index"))
                {
                    // A setting that is missing (null) counts as hidden.
                    _hideGridHeader = TableViewSettings.GetDisplaySettings(consoleGridRegistryPath + "Console\\HdTicketListCtrl_AllRequest") ?? true;
                }
                else if (actionType.Equals("requestertickets"))
                {
                    _hideGridHeader = TableViewSettings.GetDisplaySettings(consoleGridRegistryPath + "WebApp\\RequesterTicketsGrid") ?? true;
                }
                else if (actionType.Equals("communication"))
                {
                    _hideGridHeader = TableViewSettings.GetDisplaySettings(consoleGridRegistryPath + "WebApp\\PersonCommunicationGrid") ?? true;
                }
                // For every action of the tickets controller, including ones without a header
                // setting, the status bar is hidden.
                _hideGridStatusBar = true;
            }
            else if (controllerType.Equals("search") && requestBase.Params["searchedType"] == "request")
            {
                _hideGridHeader = TableViewSettings.GetDisplaySettings(consoleGridRegistryPath + "Console\\HdTicketListCtrl_Search") ?? true;
                _hideGridStatusBar = true;
            }

            // Any other page gets (false, false): header and status bar both shown.
            return (_hideGridHeader, _hideGridStatusBar);
        }

        public static string PageTitle(string pageName)
        {
            if(string.IsNullOrEmpty(pageName))
            {
                return PersonPrincipal.Current.ApplicationName;
            }
            else if (!pageName.Contains(PersonPrincipal.Current.ApplicationName))
            {
                return pageName + " - " + PersonPrincipal.Current.ApplicationName;
            }
            return pageName;
        }
    }
}

/*
 * Builds an icon-only command group that routes to a controller action with route values, taking
 * its caption and icon from the constructor arguments.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class CommandJustIcon : CommandGroup
    {
        public CommandJustIcon(string text, CommandIcon icon, string action, string controller, object routeVariables)
        {
            Text = text;
            Icon = icon;
            Action = action;
            Controller = controller;
            RouteVariables = routeVariables;
            Type = CommandGroupType.JustIcon;
        }
    }
}

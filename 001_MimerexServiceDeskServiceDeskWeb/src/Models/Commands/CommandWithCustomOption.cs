using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    /// <summary>
    /// A group whose drop-down content is the partial view at CustomOptionPath, rendered with
    /// OptionModel.
    /// </summary>
    public class CommandWithCustomOption : CommandGroup
    {
        public string CustomOptionPath { get; set; }
        public object OptionModel { get; set; }
        public bool Clickable { get; set; }

        public CommandWithCustomOption(string text, CommandIcon icon, string action, string controller, object routeVariables, string customOptionPath, object optionModel, bool clickable)
        {
            Text = text;
            Icon = icon;
            CustomOptionPath = customOptionPath;
            Action = action;
            Controller = controller;
            RouteVariables = routeVariables;
            Type = CommandGroupType.CustomOption;
            // Its link, when used, always opens in a new browser window or tab.
            Target = "_blank";
            OptionModel = optionModel;
            Clickable = clickable;
        }
    }
}

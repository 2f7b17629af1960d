/*
 * Builds a custom-option command group that carries a view path and a model object alongside an
 * optional route to an action. The first constructor takes clickability explicitly; the second
 * derives it from the action and also sets toolbar placement.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class CommandWithCustomOption : CommandGroup
    {
        public string CustomOptionPath { get; set; }
        public object OptionModel { get; set; }
        public bool Clickable { get; set; }

        /// <summary>
        /// The command shows in the toolbar (else only in the menu).
        /// </summary>
        public bool ShowCommandInToolBar { get; set; } = true;

        public CommandWithCustomOption(string text, CommandIcon icon, string action, string controller, object routeVariables, string customOptionPath, object optionModel, bool clickable)
        {
            Text = text;
            Icon = icon;
            CustomOptionPath = customOptionPath;
            Action = action;
            Controller = controller;
            RouteVariables = routeVariables;
            Type = CommandGroupType.CustomOption;
            // Every instance gets the _blank target, whichever constructor is used.
            Target = "_blank";
            OptionModel = optionModel;
            Clickable = clickable;
        }

        /// <summary>
        /// The command itself is clickable when it has an action.
        /// </summary>
        public CommandWithCustomOption(string text, CommandIcon icon, string action, string controller, object routeVariables, string customOptionPath, object optionModel, bool? showCommandInToolBar = null)
            : this(text, icon, action, controller, routeVariables, customOptionPath, optionModel, !string.IsNullOrEmpty(action))
        {
            // A null argument keeps the command in the toolbar, matching the property's default. A
            // call whose last argument is a plain bool binds to the first constructor instead, so
            // it sets Clickable and leaves ShowCommandInToolBar true.
            ShowCommandInToolBar = showCommandInToolBar ?? true;
        }
    }
}

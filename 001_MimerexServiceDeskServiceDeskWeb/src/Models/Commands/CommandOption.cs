/*
 * Describes one selectable entry of a command menu, carrying its selection state and the text
 * shown for the main command. An entry either calls a script function or points at a controller
 * action with route values. The shorter constructors chain into the function-based one.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class CommandOption : Command
    {
        public bool Selected { get; set; }
        public string MainCommandText { get; set; }

        /// <summary>
        /// The option shows its (selection) icon.
        /// </summary>
        public bool ShowIcon { get; set; }

        /// <summary>
        /// Leaves every property at its default, so Selected and ShowIcon are false.
        /// </summary>
        public CommandOption()
        {
            
        }

        /// <summary>
        /// MainCommandText falls back to text only when null. With text "Edit", a null
        /// mainCommandText gives "Edit", while "" stays "" and is not replaced.
        /// </summary>
        public CommandOption(string text, CommandIcon icon, string function, bool selected, bool showIconInCollapsedState = false, string mainCommandText = null, bool separator = false) : base(text, icon, false)
        {
            Text = text;
            Icon = icon;            
            Function = function;
            Selected = selected;            
            Separator = separator;
            ShowIconInCollapsedState = showIconInCollapsedState;
            MainCommandText = mainCommandText == null ? text : mainCommandText;
        }

        /// <summary>
        /// Route-based variant: sets Action, Controller and RouteVariables instead of Function,
        /// with the same MainCommandText fallback.
        /// </summary>
        public CommandOption(string text, CommandIcon icon, string action, string controller, object routeVariables, bool selected, bool showIconInCollapsedState = false, string mainCommandText = null, bool separator = false) : base(text, icon, false)
        {
            Text = text;
            Icon = icon;
            Action = action;
            Controller = controller;
            RouteVariables = routeVariables;
            Selected = selected;
            Separator = separator;
            ShowIconInCollapsedState = showIconInCollapsedState;
            MainCommandText = mainCommandText == null ? text : mainCommandText;
        }

        /// <summary>
        /// Script-function variant that says whether the icon shows and whether a separator line
        /// follows.
        /// </summary>
        public CommandOption(string text, CommandIcon icon, string onClick, bool selected, bool? showIcon, bool showSeparator = false)
            : this(text, icon, onClick, selected, false, null, showSeparator)
        {
            // Runs after the chained constructor has passed false for showIconInCollapsedState and
            // null for the main text, so MainCommandText equals text. A null showIcon becomes
            // false.
            ShowIcon = showIcon ?? false;
        }

        /// <summary>
        /// Script-function variant without an icon.
        /// </summary>
        public CommandOption(string text, string onClick, bool selected, bool? showIcon)
            : this(text, null, onClick, selected, showIcon)
        {
        }
    }
}

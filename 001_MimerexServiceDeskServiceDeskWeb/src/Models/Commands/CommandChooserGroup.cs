/*
 * Builds a command group of the rollable-with-options kind, carrying an identifier and a variable
 * caption alongside its fixed text and icon.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class CommandChooserGroup : CommandGroup
    {
        public string VariableText { get; set; }
        public string Identificator { get; set; }

        public CommandChooserGroup(string identificator, string text, string variableText, CommandIcon icon)
        {
            Identificator = identificator;
            Type = CommandGroupType.RollableWithOptions;
            Icon = icon;
            Text = text;
            VariableText = variableText;
        }
    }
}

/*
 * Defines commands that hold a nested sequence of commands, like a drop-down. The derived class
 * also carries a first command and a name for the clickable part, plus an optional class and
 * action.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class RollableCommand : Command
    {       
        public IEnumerable<Command> Commands { get; set; }

        public RollableCommand(string text, CommandIcon icon, IEnumerable<Command> commands)
        {
            Text = text;
            Icon = icon;
            Commands = commands;
        }
    }

    public class RollableAndClickableCommand : RollableCommand
    {
        public string ClickableCommandName { get; set; }
        public Command FirstCommand { get; set; }

        /// <summary>
        /// className and action default to null, so Class and Action stay null unless given. The
        /// Commands sequence is stored as passed, not enumerated.
        /// </summary>
        public RollableAndClickableCommand(string text, CommandIcon icon, IEnumerable<Command> commands, Command firstCommand, string clickableCommandName, string className = null, string action = null) : base(text, icon, commands)
        {
            FirstCommand = firstCommand;
            ClickableCommandName = clickableCommandName;
            Class = className;
            Action = action;
        }
    }
}

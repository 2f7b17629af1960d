/*
 * Holds a section's command groups, starting with an empty list, and reports the section visible
 * only while it has a group.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class CommandSection
    {
        public ICollection<CommandGroup> Groups { get; set; }
        public bool isVisible => Groups.Count() > 0;

        public CommandSection()
        {
            Groups = new List<CommandGroup>();
        }
    }
}

/*
 * Wraps a PersonCommunicationGrid for a view, building it either with no arguments or from
 * callback data, and in both cases loads its saved state right after construction.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets
{
    public class PersonCommunicationGridModel
    {
        public PersonCommunicationGrid Grid { get; set; }

        public PersonCommunicationGridModel()
        {
            Grid = new PersonCommunicationGrid();
            Grid.LoadState();
        }

        public PersonCommunicationGridModel(Dictionary<string, string> additionalData)
        {
            Grid = new PersonCommunicationGrid(additionalData);
            Grid.LoadState();
        }
    }
}

/*
 * Page model for one process's column list. Built from a process id, it creates the grid and
 * stores the id and the name, which is null for an unknown id. Built from callback data, it
 * creates the grid from that data and reloads its state, leaving ProcessId and ProcessName unset.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Collections.Generic;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public class TicketColumnsModel
    {
        public TicketColumnsGrid Grid { get; set; }

        public int ProcessId { get; set; }

        public string ProcessName { get; set; }

        public TicketColumnsModel(int id)
        {
            Grid = new TicketColumnsGrid(id);
            ProcessName = ProcessModel.GetProcessName(id);
            ProcessId = id;
        }

        public TicketColumnsModel(Dictionary<string, string> additionalData)
        {
            Grid = new TicketColumnsGrid(additionalData);
            Grid.LoadState();
        }
    }
}

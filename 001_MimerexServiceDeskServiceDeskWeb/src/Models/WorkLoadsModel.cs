/*
 * Pairs a person's id and name with a workloads grid, which is created for that id or left without
 * one.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Users;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class WorkLoadsModel
    {
        public int PersonId { get; set; }
        public string Name { get; set; }
        public WorkLoadsGrid Grid;

        /// <summary>
        /// Used for model binding, where the grid is built without a person id.
        /// </summary>
        public WorkLoadsModel() 
        {
            Grid = new WorkLoadsGrid();
        }

        public WorkLoadsModel(int id, string name)
        {
            Grid = new WorkLoadsGrid(id);
            Name = name;
            PersonId = id;
        }
    }
}

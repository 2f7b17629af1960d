/*
 * Creates the knowledge grid and restores its stored state, so the model is ready once
 * constructed.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.KnowledgeBase;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class ManageKnowledgeBaseModel
    {
        public KnowledgeGrid Grid { get; protected set; }
        public ManageKnowledgeBaseModel()
        {
            this.Grid = new KnowledgeGrid();
            Grid.LoadState();
        }
    }
}

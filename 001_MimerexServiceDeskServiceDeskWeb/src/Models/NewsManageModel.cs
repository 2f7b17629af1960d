/*
 * Holds the news-management grid for the current person, created with its saved state already
 * loaded.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class NewsManageModel
    {
        public NewsManageGrid Grid { get; set; }
       
        public NewsManageModel()
        {
            // LoadState runs straight after construction, so the grid starts from its stored
            // state.
            Grid =  new NewsManageGrid(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
            Grid.LoadState();
        }
        public NewsManageModel(NewsManageModel model)
        {
            this.Grid = model.Grid;
        }
        
    }
}

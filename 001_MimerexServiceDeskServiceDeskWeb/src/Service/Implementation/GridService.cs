/*
 * Passes shared-view queries straight to a GridRepository held in a public field: one returns all
 * shared views with extended data, the other a list of view ids for a given person.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Implementation
{
    public class GridService : IGridService
    {
        public IGridRepository gridRepository = new GridRepository();

        public List<SharedViewExtended> GetAllSharedViews()
        {
            return gridRepository.GetAllSharedViews();
        }

        public List<int> GetAllSharedViewsForUser(int personId)
        {
            return gridRepository.GetAllSharedViewsForUser(personId);
        }
    }
}

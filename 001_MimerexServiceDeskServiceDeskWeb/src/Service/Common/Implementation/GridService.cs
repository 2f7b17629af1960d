/*
 * Forwards shared grid view queries to the grid repository: either all shared views with their
 * extended data, or the ids of the shared views for one person.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation
{
	public class GridService : IGridService
	{
		public IGridRepository gridRepository = new GridRepository();

		public List<SharedViewExtended> GetAllSharedViews()
		{
			return this.gridRepository.GetAllSharedViews();
		}

		public List<int> GetAllSharedViewsForUser(int personId)
		{
			return this.gridRepository.GetAllSharedViewsForUser(personId);
		}
	}
}

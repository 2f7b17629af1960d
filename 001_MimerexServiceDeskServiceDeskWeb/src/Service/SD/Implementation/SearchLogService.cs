/*
 * Records a search log entry through a repository supplied to the constructor, refusing a null
 * entry before the repository is called.
 */
using System;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.API.SD.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation
{
    public class SearchLogService : ISearchLogService
    {
        private readonly ISearchLogRepository searchLogRepository;

        /// <summary>
        /// The repository is stored without a check, so a null one fails only when Create runs.
        /// </summary>
        public SearchLogService(ISearchLogRepository searchLogRepository)
        {
            this.searchLogRepository = searchLogRepository;
        }

        public void Create(SearchLog searchLogModel)
        {
            if (searchLogModel == null)
            {
                throw new ArgumentNullException(nameof(searchLogModel));
            }

            searchLogRepository.Create(searchLogModel);
        }
    }
}

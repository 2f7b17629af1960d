/*
 * Reads, creates, edits and searches processes, stored as ticket types, through a repository the
 * class builds itself. Create and Edit each put their two repository writes inside one transaction
 * on the shared connection scope, so both writes commit together. Reads and searches go to the
 * repository directly. Get and FindStates reject ids below one before any query.
 */
using System;
using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using DbKit = Mimerex.API.SD.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation
{
	public class ProcessService : IProcessService
	{
		public IProcessRepository processRepository = new ProcessRepository();

		public EditProcessModel Get(int processId)
		{
			// Ids below one, zero included, raise ArgumentNullException rather than an
			// out-of-range error, so callers catching by exception type must expect that one.
			if (processId < 1)
			{
				throw new ArgumentNullException(nameof(processId));
			}

			return processRepository.Get(processId);
		}

		public TicketType GetById(int processId)
		{
			return processRepository.GetById(processId);
		}

        public Models.Database.TicketType GetBySectionId(int sectionId)
        {
            return processRepository.GetBySectionId(sectionId);
        }

        public int Create(Models.Database.TicketType process)
		{
			if (process == null)
			{
				throw new ArgumentNullException(nameof(process));
			}

			// The scope is disposed when the block ends; if either write throws, CommitTransaction
			// is never reached.
			using (var scopeInfo = ConnectionScope.Get())
			{
				scopeInfo.BeginTransaction();
				//Process musí existovať aspoň jeden ProcessState. 
				var processId = processRepository.Create(process);
				// Uses the id returned by Create, so these two calls cannot be swapped.
				processRepository.CreateDefaultStates(processId);

				scopeInfo.CommitTransaction();
				return processId;
			}
		}

		public void Edit(Models.Database.TicketType process)
		{
			if (process == null)
			{
				throw new ArgumentNullException(nameof(process));
			}

			using (var scopeInfo = ConnectionScope.Get())
			{
				scopeInfo.BeginTransaction();

				// The localized name and the process row are both written before the single
				// commit.
				processRepository.UpdateLocalizedProcessName(process.id, process._TicketType);
				processRepository.Edit(process);

				scopeInfo.CommitTransaction();
			}
		}

		public IEnumerable<TicketState> FindStates(string searchQuery, int processId)
		{
			if (processId < 1)
			{
				throw new ArgumentNullException(nameof(processId));
			}

			return processRepository.FindStates(searchQuery, processId);
		}

		public IEnumerable<TicketType> FindProcesses(string searchQuery)
		{
			return processRepository.FindProcesses(searchQuery);
		}
    }
}

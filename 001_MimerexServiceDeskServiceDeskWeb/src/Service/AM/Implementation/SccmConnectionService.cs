/*
 * Wraps SccmConnectionRepository. It reads a connection and maps it to SccmConnectionModel through
 * the shared AutoMapper configuration, and it saves a connection by creating it when id is 0 and
 * updating it otherwise. It deletes a connection only after loading it. Lookups that find nothing
 * throw InvalidOperationException instead of returning null.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class SccmConnectionService : ISccmConnectionService
    {
        public ISccmConnectionRepository sccmConnectionRepository = new SccmConnectionRepository();

        public SccmConnectionModel GetById(int connId)
        {
            SccmConnection conn = sccmConnectionRepository.GetById(connId);
            if (conn == null)
            {
                throw new InvalidOperationException(string.Format("SccmConnection with id {0} not found", connId));
            }
            else
            {
                // A new mapper is created from the shared configuration on every call.
                return AutoMapperConfig.Configuration.CreateMapper().Map<SccmConnectionModel>(conn);
            }
        }

        public void UpdateOrCreate(SccmConnection sccmConnection)
        {
            if (sccmConnection == null)
            {
                throw new ArgumentNullException(nameof(sccmConnection));
            }

            // An id of 0 marks a connection that has not been stored yet.
            if (sccmConnection.id == 0)
            {
                sccmConnectionRepository.Create(sccmConnection);
            }
            else
            {
                sccmConnectionRepository.Update(sccmConnection);
            }
        }

        public void Delete(int id)
        {
            SccmConnection connection = sccmConnectionRepository.GetById(id);
            if (connection == null)
            {
                throw new InvalidOperationException(string.Format("Sccm Connection with {0}: {1} not found.", nameof(id), id));
            }
            // The repository receives the loaded entity rather than the bare id.
            sccmConnectionRepository.Delete(connection);
        }
    }
}

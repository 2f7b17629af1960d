/*
 * Declares access to KindRight records: get, create and update one, delete many by id, insert
 * defaults for a new kind, and delete all rights of a kind.
 */
using Mimerex.API.Common.Model.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IKindRightRepository
    {
        KindRight GetById(int id);
        void Create(KindRight dbModel);
        void Update(KindRight dbModel);
        void DeleteBulk(IEnumerable<int> ids);
        void InsertDefaultValuesForNewKind(int kindId);
        void DeleteAllRightsForKind(int kindId);
    }
}

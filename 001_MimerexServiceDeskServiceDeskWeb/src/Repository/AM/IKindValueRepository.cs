/*
 * Reads the tblKindValue entries of a kind's value list, deletes them by kind id, and inserts them
 * one at a time.
 */
using Mimerex.API.Common.Model.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IKindValueRepository
    {
        IEnumerable<tblKindValue> GetValueListValues(int kindId);
        void DeleteValues(int kindId);
        void InsertValue(tblKindValue value);
    }
}

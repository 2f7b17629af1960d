using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.GroupMembers;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common
{
    /// <summary>
    /// Data queries with role and person permissions; ids passed as collections allow bulk delete
    /// and enable.
    /// </summary>
    public interface IDataQueryService
    {
        /// <summary>
        /// Adds role/person permission
        /// </summary>
        void AddPermission(int id, IEnumerable<int> roleIds, IEnumerable<int> personIds);

        /// <summary>
        /// Creates or updates the dataquery
        /// </summary>
        void CreateOrUpdate(DataQuery dataQuery);

        /// <summary>
        /// Deletes the dataquery
        /// </summary>
        void Delete(IEnumerable<int> ids);

        /// <summary>
        /// Deletes selected role/person from DataQuery
        /// </summary>
        void DeletePermission(int id, IEnumerable<int> roleIds, IEnumerable<int> personIds);

        /// <summary>
        /// Enables or disables the dataquery
        /// </summary>
        /// <param name="ids">id of the dataqueries</param>
        /// <param name="enable">Explicitly set to enabled or disabled</param>
        void EnableOrDisable(IEnumerable<int> ids, bool enable);

        /// <summary>
        /// Returns the dataquery of the given id if found, otherwise returns NULL
        /// </summary>
        DataQuery GetById(int id);

        /// <summary>
        /// Gets roles and persons with permission for the given dataquery
        /// </summary>
        IEnumerable<Members> GetPermissions(int id);

        /// <summary>
        /// Gets queries for the given user
        /// </summary>
        IEnumerable<DataQuery> GetQueriesForUser(int personId);

        /// <summary>
        /// Checks if the taken name is not of any other query besides to itself
        /// </summary>
        bool IsNameAlreadyUsed(int? id, string name);

        /// <summary>
        /// Verifies and updates the dataquery
        /// </summary>
        /// <returns>List of returned columns</returns>
        IEnumerable<ColumnTypes> UpdateQuery(int id, string query);

        /// <summary>
        /// Creates an example dataquery
        /// </summary>
        int CreateExample(DataQuery dataQuery);
    }
}

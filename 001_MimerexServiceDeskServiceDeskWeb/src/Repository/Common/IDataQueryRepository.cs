/*
 * Declares data query storage and use. It creates, updates, deletes, and enables or disables a
 * DataQuery, and grants or revokes permissions by person and role ids. It also lists a person's
 * queries, runs a query from a SelectCallbackResponse, and stores a query text together with an
 * error string.
 */
using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.GroupMembers;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common
{
    public interface IDataQueryRepository
    {
        void AddPermissionPerson(int id, IEnumerable<int> personIds);

        void AddPermissionRole(int id, IEnumerable<int> roleIds);

        void Create(DataQuery dataQuery);

        void Delete(int id);

        /// <summary>
        /// Role ids and person ids are revoked together in one call, while adding permissions uses
        /// two separate methods.
        /// </summary>
        void DeletePermission(int id, IEnumerable<int> roleIds, IEnumerable<int> personIds);

        void EnableOrDisable(int id, bool enable);

        IEnumerable<ColumnTypes> Execute(SelectCallbackResponse callback);

        DataQuery GetById(int id);

        IEnumerable<Members> GetPermissions(int id);

        IEnumerable<DataQuery> GetQueriesForUser(int personId);

        bool IsNameAlreadyUsed(int? id, string name);

        void Update(DataQuery dataQuery);

        void UpdateQuery(int id, string query, string error);

        void CreateNewExample(DataQuery model);

        int ExampleCountWithSameName(string name);
    }
}

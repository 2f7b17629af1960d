using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries.DataQueryExecuteGrid;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.GroupMembers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation
{
    /// <summary>
    /// Represents the service for admin data query
    /// </summary>
    public class DataQueryService : IDataQueryService
    {
        /// <summary>
        /// Instance of Data query repository
        /// </summary>
        public IDataQueryRepository dataQueryRepository = new DataQueryRepository();

        /// <summary>
        /// Adds role and person grants to a query and writes one audit record naming every grant;
        /// nothing is logged when both lists are null.
        /// </summary>
        public void AddPermission(int id, IEnumerable<int> roleIds, IEnumerable<int> personIds)
        {
            var dataQuery = dataQueryRepository.GetById(id);
            var msgArgs = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("Query Id", dataQuery.id.ToString()),
                new KeyValuePair<string, string>("Query name", dataQuery.Name)
            };

            bool isChanged = false;
            if (roleIds != null)
            {
                // Zero ids are left out of the audit entry, but the full list, zeros included,
                // still goes to the repository.
                foreach (var role in roleIds.Where(x => x != 0))
                {
                    var roleEntity = Role.GetById(role);

                    msgArgs.Add(new KeyValuePair<string, string>("Group", roleEntity.sRole));
                    msgArgs.Add(new KeyValuePair<string, string>("Group Id", roleEntity.iRoleId.ToString()));
                }

                // A non-null but empty list still counts as a change, so an audit record is
                // written with only the query id and name.
                dataQueryRepository.AddPermissionRole(id, roleIds);

                isChanged = true;
            }

            if (personIds != null)
            {
                foreach (var person in personIds.Where(x => x != 0))
                {
                    var personEntity = Person.GetById(person);

                    msgArgs.Add(new KeyValuePair<string, string>("Person", personEntity.sPerson));
                    msgArgs.Add(new KeyValuePair<string, string>("Person Id", personEntity.iPersonId.ToString()));
                }

                dataQueryRepository.AddPermissionPerson(id, personIds);

                isChanged = true;
            }

            if (isChanged)
            {
                AuditLog.LogAuditRecord(AuditLog.MessageType.AddPermissionForQuery, msgArgs);
            }
        }

        public void CreateOrUpdate(DataQuery model)
        {
            // Names over 255 characters are rejected before any lookup; a null name throws here as
            // a NullReferenceException.
            if (model.Name.Length > 255)
            {
                throw new ArgumentOutOfRangeException(string.Format(Resources.Localization.StringMaxLength, Resources.Localization.Name, 255));
            }

            // An id of 0 marks a new query; any other id updates the stored row.
            if (model.id == 0)
            {
                Create(model);
            }
            else
            {
                // The duplicate-name check runs only on update; Create does not check the name
                // here.
                var isSameName = dataQueryRepository.IsNameAlreadyUsed(model.id, model.Name);
                if (isSameName)
                {
                    throw new InvalidOperationException(Resources.Localization.DataQueryNameExists);
                }

                // Only name, description, hidden flag and error message are copied, so the SQL
                // text and enabled state cannot change through this path.
                var item = dataQueryRepository.GetById(model.id);
                item.Name = model.Name;
                item.Description = model.Description;
                item.Hidden = model.Hidden;
                item.ErrorMessage = model.ErrorMessage;
                dataQueryRepository.Update(item);
            }
        }

        private void Create(DataQuery model)
        {
            dataQueryRepository.Create(model);

            LogNewDataQuery(model);
        }

        private void LogNewDataQuery(DataQuery model)
        {
            //audit
            var msgArgs = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("Query Id", model.id.ToString()),
                new KeyValuePair<string, string>("Query name", model.Name)
            };

            AuditLog.LogAuditRecord(AuditLog.MessageType.AddNewDataQuery, msgArgs);
        }

        /// <summary>
        /// Ids with no stored query are skipped without error.
        /// </summary>
        public void Delete(IEnumerable<int> ids)
        {
            foreach (var id in ids)
            {
                var dataQuery = dataQueryRepository.GetById(id);

                if (dataQuery != null)
                {
                    //audit
                    var msgArgs = new List<KeyValuePair<string, string>>()
                    {
                        new KeyValuePair<string, string>("Query Id", dataQuery.id.ToString()),
                        new KeyValuePair<string, string>("Query name", dataQuery.Name)
                    };

                    // Grants are removed before the query row itself, and the audit record is
                    // written last, only after both deletes return.
                    var members = GetPermissions(id);
                    dataQueryRepository.DeletePermission(id, members.Where(x => x.IsGroup).Select(c => c.Id), members.Where(x => !x.IsGroup).Select(c => c.Id));

                    dataQueryRepository.Delete(id);

                    AuditLog.LogAuditRecord(AuditLog.MessageType.DeleteDataQuery, msgArgs);
                }
            }
        }

        public void DeletePermission(int id, IEnumerable<int> roleIds, IEnumerable<int> personIds)
        {
            var dataQuery = dataQueryRepository.GetById(id);
            var msgArgs = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("Query Id", dataQuery.id.ToString()),
                new KeyValuePair<string, string>("Query name", dataQuery.Name)
            };

            // Unlike AddPermission, both lists must be non-null here or the enumeration throws.
            foreach (var role in roleIds.Where(x => x != 0))
            {
                var roleEntity = Role.GetById(role);

                msgArgs.Add(new KeyValuePair<string, string>("Group", roleEntity.sRole));
                msgArgs.Add(new KeyValuePair<string, string>("Group Id", roleEntity.iRoleId.ToString()));
            }

            foreach (var person in personIds.Where(x => x != 0))
            {
                var personEntity = Person.GetById(person);

                msgArgs.Add(new KeyValuePair<string, string>("Person", personEntity.sPerson));
                msgArgs.Add(new KeyValuePair<string, string>("Person Id", personEntity.iPersonId.ToString()));
            }

            // The audit record is written before the grants are removed, so it exists even if the
            // removal then fails.
            AuditLog.LogAuditRecord(AuditLog.MessageType.DeletePermissionForQuery, msgArgs);

            dataQueryRepository.DeletePermission(id, roleIds, personIds);
        }

        /// <summary>
        /// Every id is processed even after one fails; a single exception is thrown at the end if
        /// any query failed its test run.
        /// </summary>
        public void EnableOrDisable(IEnumerable<int> ids, bool enable)
        {
            bool isError = false;

            foreach (var id in ids)
            {
                bool resultIsError = false;
                //test before enable
                if (enable)
                {
                    // A query is enabled only when a trial run of its stored SQL returns no column
                    // flagged as an error; disabling is never tested.
                    var dataQuery = dataQueryRepository.GetById(id);
                    resultIsError = Execute(id, dataQuery.SqlQuery).Any(x => x.HasError);
                }

                //set success enable/disable
                if (!enable || !resultIsError)
                    dataQueryRepository.EnableOrDisable(id, enable);

                //save info for error
                isError = isError || resultIsError;
            }

            if (isError) throw new InvalidOperationException(Resources.Localization.QueryCannotBeEnabled);
        }

        public DataQuery GetById(int id)
        {
            return dataQueryRepository.GetById(id);
        }

        public IEnumerable<Members> GetPermissions(int id)
        {
            return dataQueryRepository.GetPermissions(id);
        }

        public IEnumerable<DataQuery> GetQueriesForUser(int personId)
        {
            return dataQueryRepository.GetQueriesForUser(personId);
        }

        public bool IsNameAlreadyUsed(int? id, string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            return dataQueryRepository.IsNameAlreadyUsed(id, name);
        }

        /// <summary>
        /// Saves new SQL even when it fails its trial run; in that case the query is disabled first
        /// and the joined errors are stored with it.
        /// </summary>
        public IEnumerable<ColumnTypes> UpdateQuery(int id, string query)
        {
            // This is a deferred query, so each Any call below re-runs Execute against the
            // database.
            var resultList = Execute(id, query).Where(x => x.HasError);

            var errorMessage = resultList.Any() ? string.Join(", ", resultList.Select(c => c.ErrorMessage)) : null;

            if (resultList.Any())
            {
                dataQueryRepository.EnableOrDisable(id, false);
            }

            // The row is read before the update so the audit can record both the old and the new
            // SQL.
            var dataQuery = dataQueryRepository.GetById(id);
            dataQueryRepository.UpdateQuery(id, query, errorMessage);

            //audit
            var msgArgs = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Query Id", dataQuery.id.ToString()),
                new KeyValuePair<string, string>("Query name", dataQuery.Name),
                new KeyValuePair<string, string>("Old query", dataQuery.SqlQuery),
                new KeyValuePair<string, string>("New query", query),
                new KeyValuePair<string, string>("Error", errorMessage)
            };

            AuditLog.LogAuditRecord(AuditLog.MessageType.EditDataQuery, msgArgs);

            return resultList;
        }

        /// <summary>
        /// Test-runs SQL and turns an empty query or an InvalidExpressionException into a single
        /// error column instead of throwing.
        /// </summary>
        private IEnumerable<ColumnTypes> Execute(int id, string query)
        {
            try
            {
                if (string.IsNullOrEmpty(query))
                {
                    throw new System.Data.InvalidExpressionException(Resources.Localization.QueryIsNotDefined);
                }

                DataQueryExecuteSelectResponse dataQueryExecuteSelectResponse = new DataQueryExecuteSelectResponse(new DataQueryExecuteGrid(query), new ControllerContext());
                dataQueryExecuteSelectResponse.BuildQuery();
                // @EndRec is replaced with 60, so a trial run returns no more than 60 rows.
                dataQueryExecuteSelectResponse._whereParameters.Add("query", dataQueryExecuteSelectResponse._query.Replace("@EndRec", "60"), System.Data.DbType.String);

                return dataQueryRepository.Execute(dataQueryExecuteSelectResponse);
            }
            catch (System.Data.InvalidExpressionException ex)
            {
                return new List<ColumnTypes>()
                {
                    new ColumnTypes
                    {
                        ErrorMessage = ex.Message,
                        HasError = true
                    }
                };
            }
        }

        /// <summary>
        /// All steps share one transaction, so a failure before the commit leaves neither the
        /// example nor its grants.
        /// </summary>
        public int CreateExample(DataQuery model)
        {
            using (var scope = Infrastructure.Data.ConnectionScope.Get())
            {
                scope.BeginTransaction();

                var currentCount = dataQueryRepository.ExampleCountWithSameName(model.Name);

                // A name used by earlier examples gets the next number, e.g. two existing
                // "Tickets" examples make this one "Tickets 3".
                if (currentCount > 0)
                {
                    ++currentCount;
                    model.Name = string.Format("{0} {1}", model.Name, currentCount.ToString());
                }

                dataQueryRepository.CreateNewExample(model);

                LogNewDataQuery(model);

                var systemRole = Role.GetSystemRole(RoleBehavior.BehaviorId.Administrator);
                // The administrators' system role is always granted access to a new example.
                AddPermission(model.id, new List<int>() { systemRole.iRoleId }, null);

                try
                {
                    // A failed trial run only leaves the example disabled; the example is still
                    // committed.
                    EnableOrDisable(new List<int>() { model.id }, enable: true);
                }
                catch (InvalidOperationException)
                    { }
                //ignore the error

                scope.CommitTransaction();
                return model.id;
            }
        }
    }
}

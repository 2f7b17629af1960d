/*
 * Reads companies from tblCompany through Dapper. Each method takes a scope from ConnectionScope
 * and passes its transaction, so the query joins whatever transaction the scope carries. One
 * method fetches a single company by key. The other returns id and name pairs for valid companies,
 * filtered by a text fragment.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class CompanyRepository : ICompanyRepository
    {
        /// <summary>
        /// Returns null when no row has the given id, because QueryFirstOrDefault yields the
        /// default value for a reference type.
        /// </summary>
        public tblCompany GetById(int companyId)
        {
            var sql = "select * from tblCompany where intCompanyId = @companyId";
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<tblCompany>(sql, new { companyId }, scope.Transaction);
            }
        }

        /// <summary>
        /// A null or empty sample returns every valid company. Otherwise the LIKE under
        /// Latin1_General_CI_AI ignores case and accents, so "ab" matches "Abc". Results are
        /// buffered, so they are fully read before the scope is disposed.
        /// </summary>
        public IEnumerable<dynamic> SuggestCompany(string sample)
        {
            var sql = @"
                    SELECT * FROM (
                        SELECT 
                            intCompanyId id,
                            txtName Name 
                        FROM tblCompany 
                        WHERE bolValid = 1
                    ) AS T 
                    where (Name LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '') ORDER BY Name";

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query(sql, new { sample }, scope.Transaction, buffered: true);
            }
        }
    }
}

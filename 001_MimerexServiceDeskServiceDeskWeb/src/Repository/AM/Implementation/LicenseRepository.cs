/*
 * Reads and writes license history with Dapper over the shared connection scope: one query
 * suggests valid license entries by name, and the other appends a log row built from a message
 * template.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class LicenseRepository : ILicenseRepository
    {
        public IEnumerable<dynamic> SuggestLicense(string sample)
        {
            // The match is a case- and accent-insensitive substring search, so "cafe" finds "Café
            // Pro"; a null or empty sample returns every valid row, ordered by Name.
            var sql = @"
                    SELECT * FROM (
                        SELECT 
                            intLicHistId Id,
                            txtLicName Name,
                            intCountChange Count,
                            dteDate ValidFrom
                        FROM tblLicHist 
                        WHERE Valid = 1
                    ) AS T 
                    where (Name LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '') ORDER BY Name";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query(sql, new { sample }, transaction: scope.Transaction);
            }
        }

        public void LogDocumentLink(int id, int logKindId, string documentName, int personId)
        {
            // Because this is an insert-select, nothing is written if no LicHistLogKind row has
            // the given id; otherwise '$1' in that row's template becomes the document name,
            // stamped with the UTC time.
            var sql = @"
                  insert into LicHistLog (LogDate, LicHistId, LicHistLogKindId, PersonId, Message) 
                    select GETUTCDATE(), @id, @logKindId, @personId, replace(MsgTemplate, '$1', @documentName) from LicHistLogKind where id = @logKindId";

            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { id, logKindId, documentName, personId }, transaction: scope.Transaction);
            }
        }
    }
}

/*
 * Reads and writes base strings in tString by id and reads translated text from StringLoc, running
 * each query on the connection and transaction of a ConnectionScope scope. SetString pairs its
 * write with a second UPDATE that flags the matching tLocalization rows as needing an update.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tString")]
    public class tString
    {
        public virtual int iStringId { get; set; }
        public virtual string mString { get; set; }

        public static string GetString(int iStringId)
        {
            using (ScopeInfo sqlTrans = ConnectionScope.Get())
            {
                // Returns null when no row has this id, and also when the stored mString is NULL.
                return sqlTrans.Connection.Query<string>
                    (
                        "SELECT mString FROM tString WHERE iStringId = @iStringId",
                        new { iStringId },
                        transaction: sqlTrans.Transaction
                    ).FirstOrDefault();
            }
        }

        public static void SetString(int iStringId, string mString)
        {
            using (ScopeInfo sqlTrans = ConnectionScope.Get())
            {
                sqlTrans.Connection.Query<int>
                    (
                        "UPDATE tString SET mString = @mString WHERE iStringId = @iStringId",
                        new { mString, iStringId },
                        transaction: sqlTrans.Transaction
                    );
                // Sets NeedsUpdate = 1 on every tLocalization row of this tString record, so each
                // translation is flagged after the base text changes. It runs even when the first
                // UPDATE matched no row.
                sqlTrans.Connection.Query<int>
                (
                    "UPDATE tLocalization SET NeedsUpdate = 1 WHERE (sTable = 'tString' AND sAttribute = 'mString' and iRecordId= @iStringId)",
                    new { iStringId },
                    transaction: sqlTrans.Transaction
                );
            }
        }

        public static string GetStringLoc(int iStringId, int? localeId)
        {
            // A null localeId falls back to tLocale.GetDefaultDbLocaleId(). A missing translation
            // returns null, not the tString text.
            localeId = localeId ?? tLocale.GetDefaultDbLocaleId();
            using (ScopeInfo sqlTrans = ConnectionScope.Get())
            {
                return sqlTrans.Connection.Query<string>
                    (
                        "SELECT String FROM StringLoc WHERE StringId = @iStringId AND LocaleId = @localeId",
                        new { iStringId, localeId },
                        transaction: sqlTrans.Transaction
                    ).FirstOrDefault();
            }
        }
    }
}

/*
 * Maps dbo.tLocale rows and adds static lookups that each open a ConnectionScope and pass its
 * transaction along with the query. The locale abbreviation and the default locale id are read
 * through CacheUtil under fixed keys, with MinutesToCache as the cache time. The two Suggest
 * methods query on every call and return the first row as a dynamic object, or null when nothing
 * matches. GetDefaultDbCultureInfo builds on the cached default id.
 */
using Mimerex.API.Utils;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Globalization;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tLocale")]
    public class tLocale
    {
        public virtual bool bLocaleEnabled { get; set; }

        public virtual int iLocaleId { get; set; }

        public virtual string sLangAbbr { get; set; }

        public virtual string sLocale { get; set; }

        private const int MinutesToCache = 120;

        public static string GetLocaleAbbr(int localeId)
        {
            // The key embeds the id, so each locale gets its own entry; id 7 is cached under
            // LocaleAbbr:7.
            return CacheUtil.GetOrCreateCachedItem(
                $"LocaleAbbr:{localeId}",
                () =>
                {
                    using (ScopeInfo scope = ConnectionScope.Get())
                    {
                        return scope.Connection.Query<string>(
                                @"SELECT sLangAbbr from tLocale where iLocaleId=@LocaleId",
                                new
                                {
                                    LocaleId = localeId
                                },
                                transaction: scope.Transaction)
                            .FirstOrDefault();
                    }
                }, MinutesToCache);
        }

        public static int GetDefaultDbLocaleId()
        {
            int DefaultLocaleIdDbFetch()
            {
                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    // The DefaultLanguageId property takes priority, and ISNULL falls back to
                    // tDb's iDbLocaleId only when that subquery is null or finds no row.
                    return scope.Connection.Query<int>(
                            @"SELECT ISNULL((SELECT iPropertyValue FROM tProperty WHERE sProperty = 'DefaultLanguageId'), (SELECT iDbLocaleId FROM tDb))",
                            transaction: scope.Transaction)
                        .FirstOrDefault();
                }
            }
            return CacheUtil.GetOrCreateCachedItem("DefaultDbLocaleId", DefaultLocaleIdDbFetch, MinutesToCache);
        }

        public static CultureInfo GetDefaultDbCultureInfo()
        {
            // The locale id is used as a culture identifier, so GetCultureInfo throws when it is
            // not one the runtime knows.
            return CultureInfo.GetCultureInfo(GetDefaultDbLocaleId());
        }

        public static object SuggestOne(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Returns iLocaleId and sLocale from tLocale, or null when no row has that id.
                return scope.Connection.Query<dynamic>
                    (@"
                    SELECT iLocaleId, sLocale FROM tLocale WHERE iLocaleId = @localeId", 
                        new {localeId = id }, transaction: scope.Transaction)
                    .FirstOrDefault();
            }
        }

        public static object SuggestLocale(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Aliases vLang's columns to iLocaleId and sLocale, so callers get the same shape
                // as from SuggestOne.
                return scope.Connection.Query<dynamic>
                    (@"
                    select intNameLangId iLocaleId, txtLang sLocale from vLang WHERE intNameLangId = @localeId",
                        new { localeId = id }, transaction: scope.Transaction)
                    .FirstOrDefault();
            }
        }
    }
}

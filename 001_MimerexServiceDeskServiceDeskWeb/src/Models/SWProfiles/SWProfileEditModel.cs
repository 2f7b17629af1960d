/*
 * Loads a profile for editing and flags whether another profile includes it as a member. Get
 * answers a missing id with a NotFound custom exception, then fills SubprofileUsed from
 * tSwProfileSwProfile in the same scope and transaction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles
{
    public class SWProfileEditModel: tSwProfile
    {
        public bool SubprofileUsed { get; set; }

        /// <summary>
        /// SingleOrDefault throws if more than one row matches. A missing id is answered as not
        /// found.
        /// </summary>
        public static SWProfileEditModel Get(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                var model = scope.Connection.Query<SWProfileEditModel>(@"select * from tSwProfile where iSwProfileId = @ProfileId", new { ProfileId = id}, transaction: scope.Transaction).SingleOrDefault();
                if (model == null)
                    throw new Infrastructure.CustomHttpException(System.Net.HttpStatusCode.NotFound);
                // The CASE turns the count into 1 or 0, so exactly one row returns and maps to
                // false or true.
                model.SubprofileUsed = scope.Connection.Query<bool>(@"SELECT CASE WHEN COUNT(1) > 0 THEN 1 ELSE 0 END AS subprofileUsed
FROM tSwProfileSwProfile
WHERE liMemberSwProfileId = @ProfileId", new { ProfileId = id }, transaction: scope.Transaction).SingleOrDefault();
                return model;
            }
        }
    }
}

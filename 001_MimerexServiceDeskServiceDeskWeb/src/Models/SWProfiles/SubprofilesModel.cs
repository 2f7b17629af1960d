/*
 * Loads, for one software profile, every other profile that can be a member of it, each with a
 * flag for whether it already is one, plus a comma-joined list of the current member ids. Both
 * queries run on the same connection scope and transaction and fill a single model.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles
{
    public class SubprofilesModel
    {
        public int liSwProfileId { get; set; }
        public List<Subprofiles> ProfileSubprofiles { get; set; }
        public string SubprofilesIds { get; set; }
        public string OldSubprofilesIds { get; set; }

        public static SubprofilesModel Get(int swProfileId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var model = new SubprofilesModel()
                {
                    liSwProfileId = swProfileId
                };

                // The LEFT JOIN gives one row per membership link, so GROUP BY with MAX folds them
                // back to one row per candidate profile. CurrentSubprofile is 1 when any of its
                // links belongs to @profileId. Current members sort first, then by name. The
                // profile itself is excluded.
                model.ProfileSubprofiles = scope.Connection.Query<Subprofiles>(@"
SELECT  iSwProfileId, MAX(sSwProfile) sSwProfile, MAX(mDescription) mDescription, MAX(CASE WHEN liSwProfileId=@profileId THEN 1 ELSE 0 END) CurrentSubprofile FROM tSwProfile 
LEFT JOIN tSwProfileSwProfile ON liMemberSwProfileId=iSwProfileId
WHERE bMemberSwProfile = 1 AND iSwProfileId <> @profileId
GROUP BY iSwProfileId
ORDER BY CurrentSubprofile DESC, sSwProfile", new { profileId = swProfileId }, scope.Transaction).ToList();

                // STUFF with FOR XML PATH('') joins the ",id" pieces and removes the leading
                // comma, so member ids 4 and 9 give "4,9". With no members the result is null.
                model.OldSubprofilesIds = scope.Connection.Query<string>(@"
select stuff((
select
	','+cast(liMemberSwProfileId as nvarchar)
from tSwProfileSwProfile
where liSwProfileId = @profileId
for xml path('')),1,1,'')", new { profileId = swProfileId }, scope.Transaction).SingleOrDefault();

                return model;
            }
        }
    }

    public class Subprofiles
    {
        public int iSwProfileId { get; set; }
        public string sSwProfile { get; set; }
        public string mDescription { get; set; }
        public bool CurrentSubprofile { get; set; }
    }
}

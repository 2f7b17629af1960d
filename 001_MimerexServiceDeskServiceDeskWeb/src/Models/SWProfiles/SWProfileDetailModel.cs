/*
 * Loads a read-only view of one profile: its own columns, the products attached directly to it,
 * and the names of the profiles it includes as members. Get runs three queries inside one
 * connection scope and passes the scope's transaction to each. A missing profile returns early
 * with a placeholder whose name is the localized not-found text and whose two lists are empty, so
 * views can iterate them without null checks. Product is the row shape for the product list.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles
{
    public class SWProfileDetailModel
    {
        public int iSwProfileId { get; set; }
        public string sSwProfile { get; set; }
        public string mDescription { get; set; }
        public bool? bMemberSwProfile { get; set; }

        public List<Product> ProfileProducts { get; set; }
        public List<string> ProfileSubprofiles{ get; set; }

        public SWProfileDetailModel() { }

        public static SWProfileDetailModel Get(int swProfileId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // SingleOrDefault gives null when no row matches the id, which leads to the
                // placeholder below.
                var profile = scope.Connection.Query<SWProfileDetailModel>(@"SELECT iSwProfileId, sSwProfile, mDescription, bMemberSwProfile FROM tSwProfile
  WHERE iSwProfileId = @id", new { id = swProfileId }, transaction: scope.Transaction).SingleOrDefault();
                if (profile == null)
                {
                    return new SWProfileDetailModel
                    {
                        sSwProfile = Localization.RecordDoesNotExist, 
                        ProfileProducts = new List<Product>(), 
                        ProfileSubprofiles = new List<string>()
                    };
                }

                // The aliases Presence and Valid match Product's property names so Dapper can map
                // them. Rows carrying a member subprofile id are left out. Because this is an
                // inner join, an entry whose tblProduct row is absent does not appear.
                profile.ProfileProducts = scope.Connection.Query<Product>(@"
SELECT pfpd.liSwPresenceId Presence, pd.FullName, pd.bolValid Valid
FROM tSwProfileProduct pfpd
JOIN tblProduct pd ON pfpd.liProductId = pd.intProductId
WHERE liSwProfileId = @id AND liMemberSwProfileId IS NULL
ORDER BY pd.FullName ASC", new { id = swProfileId }, transaction: scope.Transaction).ToList();

                // Lists the names of profiles included in this one, through the
                // tSwProfileSwProfile link table, sorted alphabetically.
                profile.ProfileSubprofiles = scope.Connection.Query<string>(@"
SELECT pf.sSwProfile 
  FROM tSwProfileSwProfile pfpf
  JOIN tSwProfile pf ON pfpf.liMemberSwProfileId = pf.iSwProfileId
  WHERE pfpf.liSwProfileId = @id
  ORDER BY pf.sSwProfile ASC", new { id = swProfileId }, transaction: scope.Transaction).ToList();
                return profile;
            }
        }
    }

    public class Product
    {
        public string FullName { get; set; }
        public int Presence { get; set; }
        public bool Valid { get; set; }
    }
}

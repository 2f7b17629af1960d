/*
 * Models for the detection profile admin pages. DetectProfilesModel only wraps the list grid.
 * DetectProfileDetailModel reads one profile with its method names for display and falls back to
 * placeholder names. DetectProfileEditModel extends the DetectProfile entity with form fields:
 * loading through Get or GetDefaultProfileSettings runs setAdditionalSettings, which derives the
 * shared-settings and detect flags from the stored hardware and software columns. Save reverses
 * this: it copies shared values to both sides, clears any side that is off, and writes inside a
 * transaction that also clears the default flag on other profiles. DetectMethods builds the
 * ordered method dropdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Web.Mvc;
using System.ComponentModel.DataAnnotations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.API.Common;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DetectProfiles
{
    public class DetectProfilesModel
    {
        public DetectProfilesGrid Grid { get; set; }

        public DetectProfilesModel()
        {
            Grid = new DetectProfilesGrid();
        }
    }

    /// <summary>
    /// Dapper fills these properties by column name, so they must match the aliases in the query in
    /// Get.
    /// </summary>
    public class DetectProfileDetailModel
    {
        public Int32 id { get; set; }

        public String ProfileName { get; set; }

        public Boolean DefaultProfile { get; set; }

        public Int32 DetectPeriod { get; set; }

        public String HwDetectMethod { get; set; }

        public Boolean HwUpdateObjects { get; set; }

        public String SwDetectMethod { get; set; }

        public Boolean SwIsFull { get; set; }

        public Boolean SwUpdateInstHist { get; set; }

        /// <summary>
        /// Instances that Dapper creates pass through here first, so id 0 and the Removed_1 name
        /// are only starting values that query columns replace.
        /// </summary>
        public DetectProfileDetailModel()
        {
            id = 0;
            ProfileName = Localization.Removed_1;
        }

        /// <summary>
        /// SingleOrDefault throws if more than one row has this id.
        /// </summary>
        public static DetectProfileDetailModel Get(int id)
        {
            using (var scope = ConnectionScope.Get())
            {                
                string query = @"
SELECT dp.id, dp.ProfileName, dp.DefaultProfile, dp.DetectPeriod, hwMethod.Name as HwDetectMethod, dp.HwUpdateObjects, swMethod.Name as SwDetectMethod, dp.SwIsFull, dp.SwUpdateInstHist
FROM DetectProfile dp
left join DetectMethod hwMethod on hwMethod.id = dp.HwMethodId
left join DetectMethod swMethod on swMethod.id = dp.SwMethodId
WHERE dp.id =  @id";

                var queryResult = scope.Connection.Query<DetectProfileDetailModel>(query,
                                                   new
                                                   {
                                                       id = id
                                                   },
                                                   scope.Transaction).SingleOrDefault();

                // When no row matches, the result has id 0, the RecordDoesNotExist name, and
                // default values in every other field.
                if (queryResult == null)
                {
                    return new DetectProfileDetailModel()
                    {
                        ProfileName = Localization.RecordDoesNotExist
                    };
                }

                return queryResult;
            }
        }
    }

    public class DetectProfileEditModel : DetectProfile
    {
        /// <summary>
        /// Overridden only to add [Required]; storage stays in the base property.
        /// </summary>
        [Required]
        public override string ProfileName { get => base.ProfileName; set => base.ProfileName = value; }

        /// <summary>
        /// Set to true by setAdditionalSettings when hardware and software settings match, and read
        /// by Save to copy the Common values back.
        /// </summary>
        public bool IsHwAndSwSettingsCommon { get; set; } = false;
        public int? CommonMethodId { get; set; }
        [Display(Name = "AgentPortNumber", ResourceType = typeof(Localization))]
        public int? CommonTcpIpPort { get; set; }
        public string CommonSharePath { get; set; }
        public bool DetectHw { get; set; }
        public bool DetectSw { get; set; }

        public bool ShowSharedFolderOptions { get; set; }


        /// <summary>
        /// Every read of this property runs a database query.
        /// </summary>
        public IEnumerable<SelectListItem> DetectMethods
        {
            get
            {
                List<SelectListItem> returnedList = new List<SelectListItem>();

                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    // The CASE sets the display order: id 5 comes first, 7 second, 1 third, and so
                    // on to 6 as eighth; any other id gets 10 and sorts last. Id 8 is excluded
                    // unless @memcActivated is 1.
                    string query =
                        @"SELECT
	                            case id
		                            when 5 then 1
		                            when 7 then 2
		                            when 1 then 3
		                            when 2 then 4
		                            when 3 then 5
		                            when 8 then 6
		                            when 4 then 7
		                            when 6 then 8
		                            else 10
		                            end as [Order],
	                             id,
	                             Name
                            FROM DetectMethod  
                            WHERE @memcActivated = 1 OR id <> 8
                            ORDER BY [Order]";

                    // Rows are dynamic; each id is turned into a string for the option value.
                    foreach (var method in scope.Connection.Query(query, new { memcActivated = ActivationHelper.IsMemcActivated }, transaction: scope.Transaction))
                    {
                        returnedList.Add(new SelectListItem()
                        {
                            Selected = false,
                            Value = method.id.ToString(),
                            Text = method.Name
                        });
                    }
                }

                // When neither ShowSharedFolderOptions nor the database flag is set, the option
                // with value 3 is removed. Single requires exactly one such option, and int.Parse
                // runs on every Value.
                if (!this.ShowSharedFolderOptions && !DbProperty.AM_DetectionMethods_SharedFolder_IsEnabled)
                {
                    var sm = returnedList.Single(item => int.Parse(item.Value) == 3);
                    returnedList.Remove(sm);
                }
                
                return returnedList;
            }
        }

        /// <summary>
        /// Hides the base Get. An id with no row leaves queryResult null, and null is returned.
        /// </summary>
        static public new DetectProfileEditModel Get(int id)
        {
            // Uses select *, so the DetectProfile columns map onto the inherited properties.
            using (ScopeInfo scope = ConnectionScope.Get())
            {                
                string query = @"select * from DetectProfile where id = @ProfileId";

                var queryResult = scope.Connection.Query<DetectProfileEditModel>(query,
                                                   new
                                                   {
                                                       ProfileId = id
                                                   },
                                                   scope.Transaction).SingleOrDefault();
                // The null-conditional skips the derived settings when no row was found.
                queryResult?.setAdditionalSettings();
                return queryResult;
            }
        }

        // vrati defaultni nastaveni profilu pokud jakekoliv existuje, jinak prazdny profil
        static public DetectProfileEditModel GetDefaultProfileSettings()
        {
            // A new profile that copies only the detection settings of the default profile; id and
            // ProfileName stay unset, and DefaultProfile is forced to false so the copy does not
            // become the default.
            DetectProfileEditModel returnedProfile = new DetectProfileEditModel();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // top 1 returns at most one row, so SingleOrDefault cannot throw here.
                const string query = "select top 1 * from DetectProfile where DefaultProfile = 1";
                var queryResult = scope.Connection.Query<DetectProfileEditModel>(query, null,scope.Transaction).SingleOrDefault();
                if (queryResult != null) {
                    // nastavi mu default nastaveni
                    returnedProfile.DefaultProfile = false;
                    returnedProfile.DetectPeriod = queryResult.DetectPeriod;
                    returnedProfile.HwMethodId = queryResult.HwMethodId;
                    returnedProfile.HwSharePath = queryResult.HwSharePath;
                    returnedProfile.HwTcpIpPort = queryResult.HwTcpIpPort;
                    returnedProfile.HwUpdateObjects = queryResult.HwUpdateObjects;
                    returnedProfile.SwMethodId = queryResult.SwMethodId;
                    returnedProfile.SwSharePath = queryResult.SwSharePath;
                    returnedProfile.SwTcpIpPort = queryResult.SwTcpIpPort;
                    returnedProfile.SwIsFull = queryResult.SwIsFull;
                    returnedProfile.SwIncludeFiles = queryResult.SwIncludeFiles;
                    returnedProfile.SwExcludeFiles = queryResult.SwExcludeFiles;
                    returnedProfile.SwUpdateInstHist = queryResult.SwUpdateInstHist;
                }

                // Runs even when no default exists. In that case both method ids, ports and paths
                // are null and therefore equal, so IsHwAndSwSettingsCommon becomes true with null
                // Common values and both detect flags false.
                returnedProfile.setAdditionalSettings();
            }
            return returnedProfile;
        }

        private void setAdditionalSettings()
        {
            // Nullable values compare equal when both are null. Example: both method ids 2, both
            // ports 1000 and both paths null gives true with CommonMethodId 2; if SwTcpIpPort were
            // 2000, the flag would keep its previous value and the Common fields would stay unset.
            if (HwMethodId == SwMethodId
                && HwTcpIpPort == SwTcpIpPort
                && HwSharePath == SwSharePath)
            {
                IsHwAndSwSettingsCommon = true;
                CommonTcpIpPort = HwTcpIpPort;
                CommonMethodId = HwMethodId;
                CommonSharePath = HwSharePath;
            }

            DetectHw = HwMethodId.HasValue;
            DetectSw = SwMethodId.HasValue;

            bool showSharedFolderOptions = false;
            // Method id 3 on any side, whether common, hardware or software, turns the options on.
            if ((CommonMethodId.HasValue && CommonMethodId == 3) || (HwMethodId.HasValue && HwMethodId == 3) || ( SwMethodId.HasValue && SwMethodId == 3))
            {
                showSharedFolderOptions = true;
            }

            // The database flag turns the options on whatever methods the profile uses.
            if (DbProperty.AM_DetectionMethods_SharedFolder_IsEnabled)
            {
                showSharedFolderOptions = true;
            }

            this.ShowSharedFolderOptions = showSharedFolderOptions;
        }

        public void Save()
        {
            if (IsHwAndSwSettingsCommon)
            {
                // Chained assignment copies each Common value to both the software and hardware
                // fields.
                this.SwMethodId = this.HwMethodId = this.CommonMethodId;
                this.SwTcpIpPort = this.HwTcpIpPort = this.CommonTcpIpPort;
                this.SwSharePath = this.HwSharePath = this.CommonSharePath;
            }
            // Runs after the common copy, so a side that is switched off is cleared even when it
            // shared settings.
            if (!this.DetectHw)
            { // Hw nebude detekovano - nastavuji se na null a false
                this.HwMethodId = this.HwTcpIpPort = null;
                this.HwSharePath = null;
                this.HwUpdateObjects = false; 
            }

            if (!this.DetectSw)
            { // Sw nebude detekovano - nastavuji se na null i pokud se nastavovalo na stejne jako pro Hw
                this.SwMethodId = this.SwTcpIpPort = null;
                // SwIncludeFiles and SwExcludeFiles are cleared along with the method settings.
                this.SwSharePath = this.SwIncludeFiles = this.SwExcludeFiles = null;
                this.SwIsFull = this.SwUpdateInstHist = false;
            }

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // CreateOrUpdate and the clearing of the other defaults commit together; any
                // exception rolls both back and is rethrown.
                scope.BeginTransaction();
                try
                {
                    DetectProfile.CreateOrUpdate(this);
                    if (DefaultProfile) {
                        // Clears DefaultProfile on every profile whose id differs from this.id,
                        // keeping this profile the only default.
                        string query = "update DetectProfile set DefaultProfile = 0 where DefaultProfile = 1 and id <> @profileId";
                        scope.Connection.Query(query, 
                            new
                            {
                                profileId = this.id
                            }, scope.Transaction);
                    }
                    scope.CommitTransaction();
                }
                catch (Exception)
                {
                    scope.RollbackTransaction();
                    throw;
                }
            }
        }
    }
}

/*
 * Loads detection settings as one DetectionModel by cross-joining tblSystemSetting with the Server
 * row whose IsMimerexService is 1, and writes them back through two separate updates, one per
 * table. UpdateDetectionCountRestrictionSettings saves only the restrict-detection flag, while
 * UploadDetectionSettings saves the schedule and auto-load columns, so a caller changing both must
 * call both. Each method opens its own ConnectionScope and passes the scope's Transaction to the
 * Dapper call.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;
using Dapper;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    /// <summary>
    /// Reads and saves detection settings split across the global tblSystemSetting row and the
    /// Server row flagged as the Mimerex service.
    /// </summary>
    public class DetectionRepository : IDetectionRepository
    {
        /// <summary>
        /// Returns null when either table has no matching row, because the cross join then yields
        /// nothing. With several rows on either side, the row top 1 picks is not fixed, since the
        /// query has no order by.
        /// </summary>
        public DetectionModel GetDetectionSettings()
        {
            // The alias renames bolDetect_RestrictDetectionCnt to KeepOnlyOneDetection so Dapper
            // can fill that model property; the Server columns already match the model by name.
            const string sql = @"select top 1
	                            tss.bolDetect_RestrictDetectionCnt KeepOnlyOneDetection,
	                            s.SchedEvalActive, 
	                            s.SchedEvalTimeFrom, 
	                            s.SchedEvalTimeTo, 
	                            s.SchedEvalDayExc,
	                            s.AutoLoadActive,
	                            s.AutoLoadFolder,
	                            s.AutoLoadDeleteOnSucc,
	                            s.AutoloadDeleteOnFail,
	                            s.AutoLoadStorageConString
                            from tblSystemSetting tss
                            cross join Server s  
                            where s.IsMimerexService = 1";
            using (var connectionScope = ConnectionScope.Get())
            {
                return connectionScope.Connection.QueryFirstOrDefault<DetectionModel>(sql, null, connectionScope.Transaction);
            }
        }

        public void UpdateDetectionCountRestrictionSettings(bool keepOneDetection)
        {
            // With no where clause this sets the flag on every tblSystemSetting row, not only the
            // one the read happens to pick.
            const string sql = "update tblSystemSetting set bolDetect_RestrictDetectionCnt = @keepOneDetection";
            using (var connectionScope = ConnectionScope.Get())
            {
                connectionScope.Connection.Execute(sql, new
                {
                    keepOneDetection
                }, connectionScope.Transaction);
            }
        }

        /// <summary>
        /// Overwrites scheduling and auto-load settings on every server row flagged
        /// IsMimerexService, while GetDetectionSettings reads just one, so several flagged rows
        /// would all get the same values.
        /// </summary>
        public void UploadDetectionSettings(DetectionModel model)
        {
            // Each @ name matches a property of the anonymous object, which takes its name from
            // the model member, so model.AutoLoadFolder binds to @AutoLoadFolder.
            const string sql = @"update Server set 
                                SchedEvalActive = @SchedEvalActive,
                                SchedEvalTimeFrom = @SchedEvalTimeFrom,	
                                SchedEvalTimeTo = @SchedEvalTimeTo,
                                SchedEvalDayExc = @SchedEvalDayExc,
                                AutoLoadActive = @AutoLoadActive,
	                            AutoLoadFolder = @AutoLoadFolder,
	                            AutoLoadDeleteOnSucc = @AutoLoadDeleteOnSucc,
	                            AutoloadDeleteOnFail = @AutoloadDeleteOnFail,
	                            AutoLoadStorageConString = @AutoLoadStorageConString
                            where IsMimerexService = 1";
            using (var connectionScope = ConnectionScope.Get())
            {
                connectionScope.Connection.Execute(sql, new
                {
                    model.SchedEvalActive,
                    model.SchedEvalTimeFrom,
                    model.SchedEvalTimeTo,
                    model.SchedEvalDayExc,
                    model.AutoLoadActive,
                    model.AutoLoadFolder,
                    model.AutoLoadDeleteOnSucc,
                    model.AutoloadDeleteOnFail,
                    model.AutoLoadStorageConString,
                }, connectionScope.Transaction);
            }
        }
    }
}

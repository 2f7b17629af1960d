/*
 * Reads and writes three asset-detection settings: a flag kept in tblSystemSetting and two values
 * held in DbProperty. Get builds a new instance from their current values. Save writes them back
 * inside one transaction, so the flag update is rolled back if any later step throws.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System;
using System.Linq;
using System.Web;
using Mimerex.API.Common;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM
{
    public class DetectionSettingsModel
    {
        public bool KeepOnlyOneDetection { get; set; }
        public string AgentAuthCode { get; set; }
        public bool CreateNewComputers { get; set; }

        public DetectionSettingsModel()
        {
        }

        public static DetectionSettingsModel Get()
        {
            DetectionSettingsModel result = new DetectionSettingsModel();
            using (var connection = ConnectionScope.Get())
            {
                // QueryFirstOrDefault gives false when tblSystemSetting has no row, so an empty
                // table reads as false.
                result.KeepOnlyOneDetection = connection.Connection.QueryFirstOrDefault<bool>("select bolDetect_RestrictDetectionCnt from tblSystemSetting");
                result.AgentAuthCode = DbProperty.AssetManagement_WebServiceAgentAuthCode;
                result.CreateNewComputers = DbProperty.AssetManagement_Agent_CreateNewComputers;
            }
            return result;
        }

        public void Save()
        {
            using (var connection = ConnectionScope.Get())
            {
                connection.BeginTransaction();
                try
                {
                    // There is no WHERE clause, so the flag is written to every row of
                    // tblSystemSetting.
                    connection.Connection.Execute("update tblSystemSetting set bolDetect_RestrictDetectionCnt = @KeepOnlyOneDetection", new
                    {
                        KeepOnlyOneDetection
                    }, connection.Transaction);
                    DbProperty.AssetManagement_WebServiceAgentAuthCode = AgentAuthCode;
                    DbProperty.AssetManagement_Agent_CreateNewComputers = CreateNewComputers;
                    connection.CommitTransaction();
                }
                catch (Exception)
                {
                    // Undo the table update, then rethrow so the caller still sees the original
                    // failure.
                    connection.RollbackTransaction();
                    throw;
                }
            }
        }
    }
}

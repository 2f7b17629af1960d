/*
 * Reads and writes asset-check rows in tblInventoryAsset, plus dates and reasons that belong to
 * the check. Each method opens a ConnectionScope and runs one Dapper statement on its connection,
 * inside its transaction. GetAssetCheckInPack reads a pack's assets for export, and the two
 * pack-date setters stamp the pack in UTC. IsAssetInOpenedInventoryAndNotChecked and
 * UpdateAssetStateInOpenedInventory use the same filter: open inventory, the given node and state
 * 1. So a true result from the first means the second has at least one row to update in the same
 * scope. CreateAssetInOpenedInventory adds a row with state 4 that is not tied to a node.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Dapper;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation
{
    public class AssetCheckRepository : IAssetCheckRepository
    {
        /// <summary>
        /// Returns one row per asset linked to the pack. The column aliases match the model's
        /// property names so Dapper can map them. The inner joins on n2 and d drop any asset whose
        /// node or class has no tblDict row. The left join on n keeps assets with no user node, and
        /// their ResponsibleUser is then null.
        /// </summary>
        public IEnumerable<AssetCheckExportImportModel> GetAssetCheckInPack(int assetPackId)
        {
            const string sql = @"
                  SELECT 
	                ia.txtAsset_Name [Name],
	                ia.dRead_Date [Date],
	                d.txtText Class,
	                ia.txtAsset_InventoryNum InventoryNumber,
	                ia.txtAsset_EvidentaryNum AssetNumber,
	                ia.txtAsset_SerialNum SerialNumber,
	                ia.txtAsset_User [User],
	                n.txtName ResponsibleUser,
	                ia.txtAsset_Place Place,
	                ia.txtAsset_Centre Centre,
	                ia.NoteForAdmin NoteForAdministrator,
	                ia.txtAsset_User_PersonalId UserEmployeeId,
	                ia.lintNodeId ObjectId
                  FROM tblInventoryAsset ia
                  JOIN tblInventoryAssetPackRel iapr ON iapr.lintInventoryAssetId = ia.intInventoryAssetId
                  LEFT JOIN tblNode n ON n.intNodeId = ia.lintUserNodeId
                  JOIN tblNode n2 ON n2.intNodeId = ia.lintNodeId
                  JOIN tblDict d ON d.lintClassId = n2.lintClassId
                  WHERE iapr.lintInventoryAssetPackId = @assetPackId";

            // ToList reads every row while the scope is still open, so the caller can enumerate
            // the results after the scope is disposed.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<AssetCheckExportImportModel>(sql, new { assetPackId }, scope.Transaction).ToList();
        }

        /// <summary>
        /// "top 1 1" returns either a single 1 or no row. QuerySingleOrDefault&lt;int&gt; turns no
        /// row into 0, so the result is true only when a matching row exists. Closed inventories,
        /// those with dteClosed set, are ignored.
        /// </summary>
        public bool IsAssetInOpenedInventoryAndNotChecked(int objectId)
        {
            const string sql = @"select top 1 1 from tblInventoryAsset ia
                               JOIN tblInventory i ON i.intInventoryId = ia.lintInventoryId
                               WHERE i.dteClosed is null and ia.lintNodeId = @objectId and ia.txtRead_State=1";
            using (var scope = ConnectionScope.Get())
                return scope.Connection.QuerySingleOrDefault<int>(sql, new { objectId }, scope.Transaction) > 0;
        }

        /// <summary>
        /// Copies the model's values into the txtRead_* columns, moves the row from state 1 to
        /// state 2 and clears ConfirmedBy. ResponsibleUser is not written. If no row matches,
        /// nothing changes and no error is raised. If the node has state-1 rows in several open
        /// inventories, all of them are updated.
        /// </summary>
        public void UpdateAssetStateInOpenedInventory(AssetCheckExportImportModel asset)
        {
            const string sql = @"update ia                           
                            SET 
                                ia.txtRead_Asset_Name = @name,
                                ia.txtRead_Asset_InventoryNum = @inventoryNumber,
                                ia.txtRead_Asset_EvidentaryNum = @assetNumber,
                                ia.txtRead_Asset_User = @user,
                                ia.txtRead_Asset_User_PersonalId = @userEmployeeId,
                                ia.txtRead_Asset_Place = @place,
                                ia.txtRead_Asset_SerialNum = @serialNumber,
                                ia.txtRead_Asset_Centre = @centre,
                                ia.txtRead_Asset_Class = @className,
                                ia.dRead_Date = @date,
                                ia.NoteForAdmin = @noteForAdmin,
                                ia.txtRead_State = 2,
                                ia.ConfirmedBy=NULL
                            FROM tblInventoryAsset ia
                            JOIN tblInventory i ON i.intInventoryId = ia.lintInventoryId
                            WHERE i.dteClosed is null and ia.lintNodeId = @objectId and ia.txtRead_State=1";
            using (var scope = ConnectionScope.Get())
                scope.Connection.Execute(sql, new
                {
                    name = asset.Name,
                    inventoryNumber = asset.InventoryNumber,
                    assetNumber = asset.AssetNumber,
                    user = asset.User,
                    userEmployeeId = asset.UserEmployeeId,
                    place = asset.Place,
                    serialNumber = asset.SerialNumber,
                    centre = asset.Centre,
                    className = asset.Class,
                    date = asset.Date,
                    noteForAdmin = asset.NoteForAdministrator,
                    objectId = asset.ObjectId
                },
                scope.Transaction);
        }

        /// <summary>
        /// Inserts a row with state 4 and the three flags set to 0. Because ObjectId is not passed,
        /// lintNodeId is left unset. The inventory comes from a "top 1" subquery without ORDER BY,
        /// so if several inventories are open, which one is picked is not defined. If none is open,
        /// lintInventoryId is null. dteCreated uses the server's local time, while the pack dates
        /// below use UTC.
        /// </summary>
        public void CreateAssetInOpenedInventory(AssetCheckExportImportModel asset)
        {
            const string sql = @"INSERT INTO tblInventoryAsset 
                                (lintInventoryId, 
                                dteCreated,
								bolProcessed,
								bolLocked,
								bolTransfered,
                                txtRead_Asset_Name,
                                txtRead_Asset_InventoryNum,
                                txtRead_Asset_EvidentaryNum,
                                txtRead_Asset_User,
                                txtRead_Asset_User_PersonalId,
                                txtRead_Asset_Place,
                                txtRead_Asset_SerialNum,
                                txtRead_Asset_Centre,
                                txtRead_Asset_Class,
                                dRead_Date,
                                NoteForAdmin,
                                txtRead_State
                            ) VALUES 
                                ((select top 1 intInventoryId from tblInventory where dteClosed is null),
                                GETDATE(),
                                0,
                                0,
                                0,
                                @name,
                                @inventoryNumber,
                                @assetNumber,
                                @user,
                                @userEmployeeId,
                                @place,
                                @serialNumber,
                                @centre,
                                @className,
                                @date,
                                @noteForAdmin,
                                4)";
            using (var scope = ConnectionScope.Get())
                scope.Connection.Execute(sql, new
                {
                    name = asset.Name,
                    inventoryNumber = asset.InventoryNumber,
                    assetNumber = asset.AssetNumber,
                    user = asset.User,
                    userEmployeeId = asset.UserEmployeeId,
                    place = asset.Place,
                    serialNumber = asset.SerialNumber,
                    centre = asset.Centre,
                    className = asset.Class,
                    date = asset.Date,
                    noteForAdmin = asset.NoteForAdministrator,
                },
                scope.Transaction);
        }

        /// <summary>
        /// Stamps the pack's export time in UTC. An unknown pack id updates nothing.
        /// </summary>
        public void SetAssetPackExportDate(int assetPackId)
        {
            const string sql = "update tblInventoryAssetPack set dteExported = GETUTCDATE() where intInventoryAssetPackId = @assetPackId";
            using (var scope = ConnectionScope.Get())
                scope.Connection.Execute(sql, new { assetPackId }, scope.Transaction);
        }
        /// <summary>
        /// Same as the export stamp, but writes dteImported.
        /// </summary>
        public void SetAssetPackImportDate(int assetPackId)
        {
            const string sql = "update tblInventoryAssetPack set dteImported = GETUTCDATE() where intInventoryAssetPackId = @assetPackId";
            using (var scope = ConnectionScope.Get())
                scope.Connection.Execute(sql, new { assetPackId }, scope.Transaction);
        }
        /// <summary>
        /// Returns every AssetCheckReason row's id and Name, with no filter or ordering. Dapper's
        /// Query buffers by default, so the rows are loaded before the scope closes.
        /// </summary>
        public IEnumerable<AssetCheckReasonModel> GetLocalizedReasonList()
        {
            const string sql = @"select
	                            id,
	                            Name
                            from AssetCheckReason";

            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<AssetCheckReasonModel>(sql, null, scope.Transaction);
        }
    }
}

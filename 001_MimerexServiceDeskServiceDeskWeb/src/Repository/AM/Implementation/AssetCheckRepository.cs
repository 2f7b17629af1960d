/*
 * Reads and writes asset-check data for inventory asset packs and the open inventory, using Dapper
 * over the connection and transaction of a ConnectionScope opened per call. GetAssetCheckInPack
 * produces the export rows for a pack; on import, IsAssetInOpenedInventoryAndNotChecked and
 * UpdateAssetStateInOpenedInventory use the same filter (open inventory, matching object, read
 * state 1). So a true check means the update will match at least one row, as long as nothing
 * changes in between. CreateAssetInOpenedInventory adds a row that has no object link. The two
 * pack-date setters stamp the pack when it is exported or imported.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Dapper;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class AssetCheckRepository : IAssetCheckRepository
    {
        public IEnumerable<AssetCheckExportImportModel> GetAssetCheckInPack(int assetPackId)
        {
            // The column aliases are the property names Dapper maps onto. The inner joins to n2
            // and tblDict drop any asset whose node or class has no dictionary entry, and an asset
            // is repeated once per tblDict row that shares its class id. The left join keeps
            // assets that have no responsible user, and ResponsibleUser is then null.
            string query = @"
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

            using (var scope = ConnectionScope.Get())
            {
                // ToList reads every row while the scope is still open, before it is disposed.
                return scope.Connection.Query<AssetCheckExportImportModel>(query, new { assetPackId }, scope.Transaction).ToList();
            }
        }

        public bool IsAssetInOpenedInventoryAndNotChecked(int objectId)
        {
            // "top 1 1" yields either a single 1 or no row at all.
            string query = @"select top 1 1 from tblInventoryAsset ia
                               JOIN tblInventory i ON i.intInventoryId = ia.lintInventoryId
                               WHERE i.dteClosed is null and ia.lintNodeId = @objectId and ia.txtRead_State=1";

            using (var scope = ConnectionScope.Get())
            {
                // With no row, QuerySingleOrDefault<int> returns 0, so the comparison gives false.
                return scope.Connection.QuerySingleOrDefault<int>(query, new { objectId }, scope.Transaction) > 0;
            }
        }

        public void UpdateAssetStateInOpenedInventory(AssetCheckExportImportModel asset)
        {
            // Moves every matching row from read state 1 to 2 and clears ConfirmedBy. Rows already
            // at state 2 no longer match, so a repeated call changes nothing. If several
            // inventories are open, matching rows in all of them are updated.
            string query = @"update ia                           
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
            {
                // ObjectId feeds only the WHERE filter. The other values overwrite the txtRead_
                // columns.
                scope.Connection.Execute(query, 
                    new
                    {
                        name = asset.Name,
                        inventoryNumber = asset.InventoryNumber,
                        assetNumber = asset.AssetNumber,
                        user =  asset.User,
                        userEmployeeId = asset.UserEmployeeId,
                        place = asset.Place,
                        serialNumber = asset.SerialNumber,
                        centre = asset.Centre,
                        className = asset.Class,
                        date = asset.Date,
                        noteForAdmin = asset.NoteForAdministrator,
                        objectId = asset.ObjectId
                    }, scope.Transaction);
            }
        }

        public void CreateAssetInOpenedInventory(AssetCheckExportImportModel asset)
        {
            // The new row gets read state 4 and no lintNodeId. It goes into whichever open
            // inventory "top 1" picks, and with no ORDER BY that choice is not fixed when several
            // are open. If none is open, the subquery yields NULL for lintInventoryId. dteCreated
            // uses server local time (GETDATE).
            string query = @"INSERT INTO tblInventoryAsset 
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
            {
                scope.Connection.Execute(query,
                new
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
                    noteForAdmin = asset.NoteForAdministrator
                }, scope.Transaction);
            }
        }

        public void SetAssetPackExportDate(int assetPackId)
        {
            // Uses UTC server time (GETUTCDATE), unlike the GETDATE used for dteCreated on insert.
            const string query = "update tblInventoryAssetPack set dteExported = GETUTCDATE() where intInventoryAssetPackId = @assetPackId";

            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(query, new { assetPackId }, scope.Transaction);
            }
        }

        public void SetAssetPackImportDate(int assetPackId)
        {
            // Same as the export stamp, but on dteImported. An unknown pack id updates no rows and
            // raises no error.
            const string query = "update tblInventoryAssetPack set dteImported = GETUTCDATE() where intInventoryAssetPackId = @assetPackId";

            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(query, new { assetPackId }, scope.Transaction);
            }
        }

        public IEnumerable<AssetCheckReason> GetLocalizedReasonList(int localeId)
        {
            // AssetCheckReasonId is aliased to id to fill the model. A locale with no rows gives
            // an empty sequence.
            string query = @"select
	                            AssetCheckReasonId id,
	                            Name
                            from AssetCheckReasonLoc
                            where LocaleId = @localeId";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<AssetCheckReason>(query, new { localeId }, scope.Transaction);
            }
        }
    }
}

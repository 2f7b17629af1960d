/*
 * Declares data access for asset checks: listing the models in an asset pack, and querying,
 * updating or creating an asset's entry in the opened inventory. It also stamps a pack's export
 * and import dates and loads reasons for a locale id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using System.Collections.Generic;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IAssetCheckRepository
    {
        IEnumerable<AssetCheckExportImportModel> GetAssetCheckInPack(int assetPackId);
        bool IsAssetInOpenedInventoryAndNotChecked(int objectId);
        void UpdateAssetStateInOpenedInventory(AssetCheckExportImportModel asset);
        void CreateAssetInOpenedInventory(AssetCheckExportImportModel asset);
        void SetAssetPackExportDate(int assetPackId);
        void SetAssetPackImportDate(int assetPackId);
        IEnumerable<AssetCheckReason> GetLocalizedReasonList(int localeId);
    }
}

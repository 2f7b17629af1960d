/*
 * Data access for asset checks. It reads the checks contained in an asset pack and tests whether
 * an object sits in the opened inventory without a check. It also updates or creates an asset's
 * record there, stamps a pack's export and import dates, and lists check reasons in localized
 * form.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IAssetCheckRepository
    {
        IEnumerable<AssetCheckExportImportModel> GetAssetCheckInPack(int assetPackId);

        bool IsAssetInOpenedInventoryAndNotChecked(int objectId);

        void UpdateAssetStateInOpenedInventory(AssetCheckExportImportModel asset);

        /// <summary>
        /// Create and Update both take the same export/import model used when reading a pack.
        /// </summary>
        void CreateAssetInOpenedInventory(AssetCheckExportImportModel asset);

        void SetAssetPackExportDate(int assetPackId);

        void SetAssetPackImportDate(int assetPackId);

        IEnumerable<AssetCheckReasonModel> GetLocalizedReasonList();
    }
}

using System;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Newtonsoft.Json;
using NPOI.XSSF.UserModel;
using Xunit;

namespace Mimerex.Tests.AmScreens
{
    /// <summary>The asset check of persons' assets and its packs (Controllers/AM/AssetCheckController).</summary>
    public class AssetCheckJobsTests
    {
        /// <summary>A person with an object of class 7 (asset users) whose user name (kind code 5) is the login, and an asset under it in an open asset check.</summary>
        internal static (string login, int userNodeId, int assetNodeId, int inventoryAssetId) AssetInCheck(Microsoft.Data.SqlClient.SqlConnection db)
        {
            db.Execute(@"insert into tblClass (intClassId, txtClass) select 7, 'User' where not exists (select 1 from tblClass where intClassId = 7);
insert into tblKind (intKindCode, txtName, KindDataTypeId) select 5, 'User name', 1 where not exists (select 1 from tblKind where intKindCode = 5)");
            string login = AmRows.Person(db, AmRows.Unique("checker"));
            int userNodeId = AmRows.Node(db, login, 7);
            db.Execute("insert into tblProperty (lintNodeId, lintKindId, txtValue, bolInheritable) select @userNodeId, intKindId, @login, 0 from tblKind where intKindCode = 5", new { userNodeId, login });
            int assetNodeId = AmRows.Node(db, "Notebook", parentId: userNodeId);
            return (login, userNodeId, assetNodeId, Pack(db, assetNodeId).inventoryAssetId);
        }

        /// <summary>An open asset check with a pack checked on the site that holds the asset (inventory number INV-1, serial number SN-1).</summary>
        private static (int packId, int inventoryAssetId) Pack(Microsoft.Data.SqlClient.SqlConnection db, int assetNodeId, int? readState = null)
        {
            int inventoryId = db.ExecuteScalar<int>("insert into tblInventory (dteCreated) values (getutcdate()); select cast(SCOPE_IDENTITY() as int)");
            int packId = db.ExecuteScalar<int>("insert into tblInventoryAssetPack (lintInventoryId, Web) values (@inventoryId, 1); select cast(SCOPE_IDENTITY() as int)", new { inventoryId });
            int inventoryAssetId = db.ExecuteScalar<int>(@"insert into tblInventoryAsset (lintInventoryId, lintNodeId, txtAsset_Name, txtAsset_InventoryNum, txtAsset_SerialNum, txtRead_State)
values (@inventoryId, @assetNodeId, 'Notebook', 'INV-1', 'SN-1', @readState); select cast(SCOPE_IDENTITY() as int)", new { inventoryId, assetNodeId, readState });
            db.Execute("insert into tblInventoryAssetPackRel (lintInventoryAssetPackId, lintInventoryAssetId) values (@packId, @inventoryAssetId)", new { packId, inventoryAssetId });
            return (packId, inventoryAssetId);
        }

        [Fact]
        public void PersonSeesTheAssetToCheckAndConfirmsItFound()
        {
            using (var db = AmRows.Open())
            {
                var check = AssetInCheck(db);
                using (var web = new WebRequest(check.login))
                {
                    var controller = web.Controller<AssetCheckController>();
                    var page = (ViewResult)controller.Index();
                    var model = (AssetCheckModel)page.Model;
                    Assert.Contains("SN-1", web.Html(controller, page));
                    Assert.Equal(1, model.NotChecked);
                    var rows = model.Grid.InitialSelect(controller.ControllerContext).Records;
                    Assert.Equal(new[] { (check.inventoryAssetId, "SN-1") }, rows.Select(r => ((int)r["Id"], (string)r["SerialNumber"])));

                    string asset = JsonConvert.SerializeObject(new[] { new InventoryAsset { id = check.inventoryAssetId, found = "true", note = "on my desk" } });
                    var saved = (RedirectToRouteResult)web.Controller<AssetCheckController>("Save").Save(asset);

                    Assert.Equal(false, saved.RouteValues["saved"]);
                    Assert.Equal((2, "on my desk", check.login), db.QuerySingle<(int, string, string)>(
                        "select txtRead_State, NoteForAdmin, ConfirmedBy from tblInventoryAsset where intInventoryAssetId = @id and dRead_Date is not null", new { id = check.inventoryAssetId }));
                }
            }
        }

        /// <summary>
        /// An asset ticked Not found (Scripts/assetCheck.js): its note's dialog asks for the reason (AssetCheck/EditNote
        /// with showReason, unticking it when closed without OK), and Save posts it not found with the reason and note.
        /// </summary>
        [Fact]
        public void AssetNotFoundIsSavedWithItsReason()
        {
            using (var db = AmRows.Open())
            {
                var check = AssetInCheck(db);
                string reason = AmRows.Unique("Stolen");
                int reasonId = db.ExecuteScalar<int>("insert into AssetCheckReason (Name) values (@reason); select cast(SCOPE_IDENTITY() as int)", new { reason });
                using (var web = new WebRequest(check.login))
                {
                    var notes = web.Controller<AssetCheckController>("EditNote");
                    string dialog = web.Html(notes, notes.EditNote(check.inventoryAssetId, "", true, removeSelectedOptionOnClosed: true));
                    Assert.Contains("<option value=\"" + reasonId + "\">" + reason + "</option>", dialog);
                    Assert.Contains("data-remove-selected=\"True\"", dialog);

                    string asset = JsonConvert.SerializeObject(new[] { new InventoryAsset { id = check.inventoryAssetId, found = "false", reasonId = reasonId.ToString(), note = "left in a taxi" } });
                    Assert.IsType<RedirectToRouteResult>(web.Controller<AssetCheckController>("Save").Save(asset));

                    Assert.Equal((1, reasonId, "left in a taxi"), db.QuerySingle<(int, int, string)>(
                        "select txtRead_State, AssetCheckReasonId, NoteForAdmin from tblInventoryAsset where intInventoryAssetId = @id", new { id = check.inventoryAssetId }));
                }
            }
        }

        [Fact]
        public void PackIsExportedToASheetAndItsFilledInCheckImportedBack()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                int assetNodeId = AmRows.Node(db, "Monitor");
                var (packId, inventoryAssetId) = Pack(db, assetNodeId, readState: 1);

                var export = web.Controller<AssetCheckController>("Export");
                Assert.Contains("value=\"" + packId + "\"", web.Html(export, export.Export(packId)));
                var exported = export.Export(new AssetCheckViewModel(packId));
                var workbook = new XSSFWorkbook(new MemoryStream(exported.FileContents));
                var sheet = workbook.GetSheetAt(0);
                var columns = sheet.GetRow(0).Cells.Select(c => c.StringCellValue).ToList();
                Assert.Equal(1, sheet.LastRowNum);
                Assert.Equal("INV-1", sheet.GetRow(1).GetCell(columns.IndexOf("Barcode")).StringCellValue);
                Assert.Equal(assetNodeId.ToString(), sheet.GetRow(1).GetCell(columns.IndexOf("ObjectId")).StringCellValue);
                Assert.NotNull(db.QuerySingle<DateTime?>("select dteExported from tblInventoryAssetPack where intInventoryAssetPackId = @packId", new { packId }));

                // The checker fills in the date and a note, and adds an asset found outside the check.
                sheet.GetRow(1).GetCell(columns.IndexOf("Date")).SetCellValue(new DateTime(2024, 5, 6));
                sheet.GetRow(1).GetCell(columns.IndexOf("NoteForAdministrator")).SetCellValue("scratched");
                var found = sheet.CreateRow(2);
                found.CreateCell(columns.IndexOf("Name")).SetCellValue("Found" + packId);
                found.CreateCell(columns.IndexOf("Date")).SetCellValue(new DateTime(2024, 5, 6));
                var filled = new MemoryStream();
                workbook.Write(filled);

                var import = web.Controller<AssetCheckController>("Import");
                var result = (ViewResult)import.Import(new PostedFile(filled.ToArray()), packId);

                Assert.Equal(true, result.Model);
                Assert.Contains(Localization.Ok, web.Html(import, result));
                Assert.Equal((2, "scratched"), db.QuerySingle<(int, string)>("select txtRead_State, NoteForAdmin from tblInventoryAsset where intInventoryAssetId = @inventoryAssetId", new { inventoryAssetId }));
                Assert.Equal(4, db.QuerySingle<int>("select txtRead_State from tblInventoryAsset where txtRead_Asset_Name = @name", new { name = "Found" + packId }));
            }
        }
    }
}

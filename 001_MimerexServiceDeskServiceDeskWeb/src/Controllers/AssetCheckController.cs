/*
 * Lets users check the inventory assets they hold or answer for, and lets asset staff notify those
 * users and move check data through Excel files. Index shows the check page only while
 * GetInventoryOpened reports open inventory work for the current user, and otherwise redirects to
 * the person detail page. Save takes the page's JSON list, writes each row through
 * tblInventoryAsset, then redirects back to Index with a flag based on IsEverythingChecked.
 * SendNotification clears the cached open-inventory map before mailing, so later
 * GetInventoryOpened calls build it again. Export and Import pass workbook data to and from
 * AssetCheckExportImportModel.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Dapper;
using Newtonsoft.Json;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// Applies to every action; the role-limited actions below narrow access further with their own
    /// attribute.
    /// </summary>
    [AccessAuthorize(
            RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandIA,
            ForbiddenRoles = ""
        )]
    public class AssetCheckController : Infrastructure.Controller
    {
        /// <summary>
        /// Cache key shared by GetInventoryOpened, which fills the entry, and SendNotification,
        /// which removes it.
        /// </summary>
        private const string InventoryOpenedCacheId = "InventoryOpened";

        public AssetCheckController()
            : base(SiteIds.AssetCheck, AppIds.AM)
        {
        }

        #region akce Index
        public ActionResult Index(bool saved = false)
        {
            if (GetInventoryOpened())
            {
                // saved comes from Save's redirect and only matters when the page is shown; it has
                // no effect on the redirect path.
                if (saved)
                {
                    ViewBag.Saved = true;
                }

                var isResponsible = tblInventoryAsset.IsUserResponsible(PersonPrincipal.CurrentPersonId);

                AssetCheckModel model = new AssetCheckModel(isResponsible);
                return View(model);
            }
            else
            {
                return RedirectToAction("Detail", "Person", new { message = "asset" });
            }
        }

        [HttpPost]
        public ActionResult Save(string asset)
        {
            // The posted string is a JSON array of InventoryAsset rows, and every field except id
            // arrives as text and is parsed below.
            var assetModel = JsonConvert.DeserializeObject<System.Collections.Generic.List<InventoryAsset>>(asset);
            if (assetModel.Any())
            {
                foreach (var item in assetModel)
                {
                    bool? isFound = null;
                    // A found value that bool.TryParse rejects, such as an empty string, leaves
                    // isFound null, and null is what gets passed on.
                    if (bool.TryParse(item.found, out bool isFoundValue))
                    {
                        isFound = isFoundValue;
                    }
                    // An empty note is passed as null, so an empty text box and a missing note are
                    // treated the same.
                    String newNote = String.IsNullOrEmpty(item.note) ? null : item.note;
                    int? newFoundReasonId = null;
                    // A reason is read only for rows marked not found. For example, found "false"
                    // with reasonId "3" gives 3, but found "true" or an unparsable found with the
                    // same reasonId gives null.
                    if ((isFound != null) && !isFound.Value)
                    {
                        if (int.TryParse(item.reasonId, out int reasonIdValue)) 
                        {
                            newFoundReasonId = reasonIdValue;
                        }
                    }
                    tblInventoryAsset.UpdateInventoryAsset(item.id, isFound, newNote, newFoundReasonId, PersonPrincipal.CurrentPerson.LoginUpnOrSan);
                }

                // A result of zero redirects with saved=false and any other value with saved=true,
                // so the saved flag appears only in the non-zero case.
                if (tblInventoryAsset.IsEverythingChecked(PersonPrincipal.Current.UserNodeId) == 0)
                {
                    return RedirectToAction("Index", "AssetCheck", new { saved = false });
                }
                else
                {
                    return RedirectToAction("Index", "AssetCheck", new { saved = true });
                }

            }
            else
            {
                // An empty list writes nothing and returns to Index without the flag.
                return RedirectToAction("Index", "AssetCheck"); ;
            }
        }

        /// <summary>
        /// Nothing is stored here; the values only build the note dialog partial.
        /// </summary>
        public ActionResult EditNote(int id, String note, Boolean showReason, int reasonId = 0, bool removeSelectedOptionOnClosed = false)
        {
            return PartialView("_Note", new SetNoteForAdminModel(id, note, showReason, reasonId, removeSelectedOptionOnClosed));
        }
        #endregion akce Index

        #region akce ViewNotification, SendNotification
        [AccessAuthorize(Roles = "AssetAdministrator,AssetManager,Accountant")]
        public ActionResult ViewNotification()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.AssetCheckView);
            AssetCheckSendMessageModel model = AssetCheckSendMessageModel.Get();
            return View("ViewNotification", model);
        }

        [HttpPost]
        [AccessAuthorize(Roles = "AssetAdministrator,AssetManager,Accountant")]
        public ActionResult SendNotification()
        {
            var model = AssetCheckSendMessageModel.Get();

            // When NumberOfRecivers is zero, no mail is sent and the cache is kept; the result
            // view is returned either way.
            if (model.NumberOfRecivers > 0)
            {
                // Removing the cached map makes the next GetInventoryOpened call rebuild it from
                // the database, for any person.
                CacheUtil.RemoveItem(InventoryOpenedCacheId);

                var receivers = tblInventoryAsset.GetNotificationReceivers();
                // Each non-default locale gets one mail with its own subject and text, sent to
                // receivers whose person locale id equals that locale; locales with no such
                // receivers are skipped.
                foreach (var translated in model.NotificationLocales.Where(x => !x.defaultLocale))
                {
                    var receiversByLocaleEmailList = receivers
                        .Where(x => x.iPersonLocaleId == translated.iLocaleId)
                        .Select(y => y.sPersonEmail).ToList();
                    if (receiversByLocaleEmailList.Count > 0)
                    {
                        model.SendMessage(model.From, translated.Subject, translated.Text, receiversByLocaleEmailList);
                    }
                }

                // The default text goes to receivers whose locale id is not among the
                // EnabledLocales values, plus those whose locale id, with null counting as 0,
                // equals the default locale's id.
                var defaultReceiversList = receivers
                    .Where(x => (!model.EnabledLocales.Any(y => y.Value.Equals(x.iPersonLocaleId.ToString())))
                         || ((x.iPersonLocaleId ?? 0) == model.NotificationLocales.Where(w => w.defaultLocale).Select(v => v.iLocaleId).FirstOrDefault()))
                    .Select(z => z.sPersonEmail).ToList();
                if (defaultReceiversList.Count > 0)
                {
                    // Subject and text come from the first default locale entry; if there is none,
                    // both are null.
                    model.SendMessage(model.From, model.NotificationLocales.Where(x => x.defaultLocale).Select(y => y.Subject).FirstOrDefault(),
                        model.NotificationLocales.Where(x => x.defaultLocale).Select(y => y.Text).FirstOrDefault(), defaultReceiversList);
                }
            }
            return View("~/Views/AssetCheck/NotificationSend.cshtml");
        }
        #endregion akce ViewNotification, SendNotification

        #region akce Export, Import

        [AccessAuthorize(Roles = "AssetAdministrator,AssetManager,Accountant")]
        public ActionResult Export(int assetPackId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            AssetCheckViewModel model = new AssetCheckViewModel(assetPackId);

            ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/objects/export-xlsx");

            return View("Export", model);
        }

        [HttpPost]
        [AccessAuthorize(Roles = "AssetAdministrator,AssetManager,Accountant")]
        public FileContentResult Export(AssetCheckViewModel model)
        {
            var export = new AssetCheckExportImportModel();
            // The workbook is built for the chosen pack and barcode setting, then copied into a
            // byte array for the file response.
            var workBook = export.ExportToExcel(model.AssetPackId, model.BarcodeValue);
            var assetList = workBook.ToArray();
            // The name carries the server's local time to the minute, in year-month-day then
            // hour-minute form.
            var fileName = "MimerexAssetCheck-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".xlsx";
            return File(assetList, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
        }

        [AccessAuthorize(Roles = "AssetAdministrator,AssetManager,Accountant")]
        public ActionResult Import(int assetPackId)
        {
            return View("Import", assetPackId);
        }

        [HttpPost]
        [AccessAuthorize(Roles = "AssetAdministrator,AssetManager,Accountant")]
        public ActionResult Import(HttpPostedFileBase file, int assetPackId)
        {
            // Any exception while reading or importing, including a null file, renders the result
            // view with false as its model instead of an import result.
            try
            {
                var fileStream = file.InputStream;
                return View("~/Views/AssetCheck/ImportResult.cshtml", AssetCheckExportImportModel.ImportFromExcel(fileStream, assetPackId));
            }
            catch (Exception)
            {
                var model = false;
                return View("~/Views/AssetCheck/ImportResult.cshtml", model);
            }
        }
        #endregion akce Export, Import


        public static bool GetInventoryOpened()
        {
            // The cache holds a LazyLoadMap keyed by person id, whose loader runs the query below;
            // GetOrCreateValue at the end asks it for the current person.
            var opened = CacheUtil.GetOrCreateCachedItem(InventoryOpenedCacheId, () =>
            {
                return new LazyLoadMap<int, bool>(PersonId =>
                {
                    using (var ctx = ConnectionScope.Get())
                    {
                        // Returns 1 when at least one open-inventory asset row matches the user's
                        // assets, and otherwise 0. Core unions two sets: nodes below the user in
                        // tblNodeParent that no other node claims through a kind-145 property, and
                        // nodes whose kind-145 property names the user but that are not below the
                        // user. The inv subquery keeps, for each node, the lowest asset row id
                        // from inventories with no close date whose pack has Web = 1.
                        var sql = @"
                            select
	CASE WHEN COUNT(ia.intInventoryAssetId) > 0 THEN 1 ELSE 0 END
from (
		--svereny majetek uzivatele
		select
			n.intNodeId,
			n.lintClassId,
			1 Entrusted
		from tblNodeParent np 
			join tblNode n on n.intNodeId=np.lintNodeId and np.lintNodeId!=np.lintParentNodeId
			left join (
				select
					p.lintNodeId,
					p.NodeIdValue
				from tblProperty p
					join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=145
			) zmz on zmz.lintNodeId=n.intNodeId and zmz.NodeIdValue!=@userNodeId	--majetek za ktery zodpovida nekdo jiny
		where np.lintParentNodeId=@userNodeId	--nadrazeny objekt majetku v libovolne vysce je uzivatel
			and zmz.NodeIdValue is null		--neni to majetek za ktery zodpovida nekdo jiny

		union all

		--za co zodpovida
		select 
			n.intNodeId,
			n.lintClassId,
			0 Entrusted
		from tblNode n
			join (
				select
					p.lintNodeId,
					p.NodeIdValue
				from tblProperty p
					join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=145
			) zmz on zmz.lintNodeId=n.intNodeId		--za majetek zodpovida uzivatel
			left join tblNodeParent np on np.lintNodeId=n.intNodeId and np.lintNodeId!=np.lintParentNodeId and np.lintParentNodeId=@userNodeId
		where zmz.NodeIdValue=@userNodeId
			and np.lintNodeId is null	--neni to svereny majetek uzivatele
	) core
	--inventura - bez duplicit
	join (
		select
			min(ia.intInventoryAssetId) InventoryAssetId,
			ia.lintNodeId
		from tblInventory i 
			join tblInventoryAsset ia on ia.lintInventoryId=i.intInventoryId
			join tblInventoryAssetPack ap on ap.lintInventoryId=i.intInventoryId and ap.Web = 1
			join tblInventoryAssetPackRel apr on apr.lintInventoryAssetId=ia.intInventoryAssetId and apr.lintInventoryAssetPackId=ap.intInventoryAssetPackId		
		where i.dteClosed is null
		group by ia.lintNodeId
	) inv on inv.lintNodeId=core.intNodeId
	join tblInventoryAsset ia on ia.intInventoryAssetId=inv.InventoryAssetId";

                        // FirstOrDefault gives null when there are no rows, and comparing with
                        // true turns both null and 0 into false.
                        return ctx.Connection.Query<bool?>(sql, new { userNodeId = PersonPrincipal.Current.UserNodeId }, ctx.Transaction)
                            .FirstOrDefault() == true;
                    }
                }, 120, 0, false);
            });
            return opened.GetOrCreateValue(PersonPrincipal.CurrentPersonId);
        }
    }

    /// <summary>
    /// Shape of one row of the JSON posted to Save. found and reasonId are strings so that blank or
    /// invalid input fails TryParse in Save instead of failing deserialization.
    /// </summary>
    public class InventoryAsset
    {
        public int id { get; set; }
        public string found { get; set; }
        public string note { get; set; }
        public string reasonId { get; set; }
    }
}

/*
 * Serves the web pages where users confirm the assets checked in an open inventory, and where
 * asset staff notify people, export checks to Excel and import them back. Index shows the check
 * page only when GetInventoryOpened finds at least one open-inventory asset tied to the current
 * user; otherwise it redirects. Save writes each posted row through tblInventoryAsset and then
 * redirects back to Index. The opened flag is cached per person under InventoryOpenedCacheId, and
 * SendNotification removes that cache entry so the next request runs the query again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Dapper;
using Newtonsoft.Json;
using Controller = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandIA, ForbiddenRoles = "")]
    public class AssetCheckController : Controller
    {

        public AssetCheckController() :base(SiteIds.AssetCheck, AppIds.AM) { }

        /// <summary>
        /// Cache key shared by GetInventoryOpened, which fills the entry, and SendNotification,
        /// which removes it.
        /// </summary>
        private const string InventoryOpenedCacheId = "InventoryOpened";

        public ActionResult Index(bool saved = false)
        {
            if (GetInventoryOpened())
            {
                if (saved)
                    ViewBag.Saved = true;

                // The result is passed to AssetCheckModel, which decides whether the page shows
                // more than the user's own assets.
                bool canViewAll = tblInventoryAsset.IsUserResponsible(PersonPrincipal.CurrentPersonId);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/asset-check");
                return View(new AssetCheckModel(canViewAll));
            }
            else
            {
                // Users with no asset in an open web inventory are sent to the asset tab of their
                // person detail page.
                return RedirectToAction("Detail", "Person", new { id = "asset" });
            }

        }

        [HttpPost]
        public ActionResult Save(string asset)
        {
            // The client posts the whole list as one JSON string; found and reasonId arrive as
            // text and are parsed below.
            List<InventoryAsset> assets = JsonConvert.DeserializeObject<List<InventoryAsset>>(asset);
            if (assets.Any())
            {
                foreach (var item in assets)
                {
                    bool? isfound = null;
                    // Any text that does not parse as a boolean leaves isfound null, so the row is
                    // stored as not yet answered.
                    if (bool.TryParse(item.found, out bool found))
                        isfound = found;

                    int? reasonId = null;
                    // A reason is kept only when the asset is explicitly not found. For example,
                    // found "true" with reasonId "3" stores no reason, and found "false" with "3"
                    // stores 3.
                    if (isfound != null && !isfound.Value && int.TryParse(item.reasonId, out int id))
                    {
                        reasonId = id;
                    }

                    // An empty note is stored as null rather than as an empty string.
                    string note = string.IsNullOrEmpty(item.note) ? null : item.note;

                    tblInventoryAsset.UpdateInventoryAsset(item.id, isfound, note, reasonId, PersonPrincipal.CurrentPerson.LoginUpnOrSan);
                }

                // The count covers the current user's node, not only the rows just posted, so
                // earlier unsaved rows also affect which flag is used.
                if (tblInventoryAsset.IsEverythingChecked(PersonPrincipal.Current.UserNodeId) == 0)
                {
                    // Všechny nalezené a prohlášeno, že je v pořádku
                    return RedirectToAction("Index", "AssetCheck", new { saved = false });
                }
                else
                {
                    // Jsou chybějící nebo nepotvrzené majetky
                    return RedirectToAction("Index", "AssetCheck", new { saved = true });
                }
            }
            // An empty list writes nothing and returns to Index without the saved flag.
            return RedirectToAction("Index", "AssetCheck");
        }

        public ActionResult EditNote(int id, string note, bool showReason, int reasonId = 0, bool removeSelectedOptionOnClosed = false)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/asset-check/note");
            return PartialView("_Note", new SetNoteForAdminModel(id, note, showReason, reasonId, removeSelectedOptionOnClosed));
        }

        [AccessAuthorize(Roles = "AssetAdministrator,AssetManager,Accountant",
    RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandIA)]
        public ActionResult ViewNotification()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.AssetCheckView);

            AssetCheckSendMessageModel model = AssetCheckSendMessageModel.Get();

            return View("ViewNotification", model);
        }

        [HttpPost]
        [AccessAuthorize(Roles = "AssetAdministrator,AssetManager,Accountant",
    RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandIA)]
        public ActionResult SendNotification()
        {
            AssetCheckSendMessageModel model = AssetCheckSendMessageModel.Get();
            // With no receivers nothing is sent and the cache is left as it is, but the
            // confirmation view is still returned.
            if (model.NumberOfRecivers > 0)
            {
                // Dropping the cached flag makes every user's next GetInventoryOpened call run the
                // query again.
                CacheUtil.RemoveItem(InventoryOpenedCacheId);

                List<AssetCheckReceivers> receivers = tblInventoryAsset.GetNotificationReceivers();

                // Each non-default locale sends its own translated subject and text, only to
                // receivers whose locale id matches it.
                foreach (AssetCheckNotificationLocale translated in model.NotificationLocales.Where(x => x.defaultLocale == false))
                {
                    List<string> recievers = receivers.Where(x => x.iPersonLocaleId == translated.iLocaleId).Select(y => y.sPersonEmail).ToList();
                    if (recievers.Count > 0)
                    {
                        model.SendMessage(model.From, translated.Subject, translated.Text, recievers);
                    }
                }


                // The rest get the default text: a receiver whose locale is among the enabled
                // values is included only if that locale, with null read as 0, equals the default
                // locale's id. A receiver whose locale is not enabled is always included. For
                // example, with default 1 and a translation for 2, people on 1 or on a locale that
                // is not enabled get the default text, and people on 2 do not.
                List<string> undetectedRecievers = receivers.Where(x =>
                {
                    if (model.EnabledLocales.Any(y => y.Value.Equals(x.iPersonLocaleId.ToString())))
                    {
                        return (x.iPersonLocaleId ?? 0) == model.NotificationLocales.Where(w => w.defaultLocale)
                            .Select(v => v.iLocaleId).FirstOrDefault();
                    }
                    return true;
                }).Select(z => z.sPersonEmail).ToList();
                if (undetectedRecievers.Count > 0)
                {
                    model.SendMessage(model.From,
                        model.NotificationLocales.Where(x => x.defaultLocale).Select(y => y.Subject).FirstOrDefault(),
                        model.NotificationLocales.Where(x => x.defaultLocale).Select(y => y.Text).FirstOrDefault(),
                        undetectedRecievers);
                }
            }

            return View("~/Views/AssetCheck/NotificationSend.cshtml");
        }

        [AccessAuthorize(Roles = "AssetAdministrator,AssetManager,Accountant",
            RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandIA)]
        public ActionResult Export(int assetPackId)
        {

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

            var model = new AssetCheckViewModel(assetPackId);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/export-xlsx");
            return View("Export", model);
        }

        [HttpPost]
        [AccessAuthorize(Roles = "AssetAdministrator,AssetManager,Accountant",
            RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandIA)]
        public FileContentResult Export(AssetCheckViewModel model)
        {
            var exportModel = new AssetCheckExportImportModel();
            var body = exportModel.ExportToExcel(model.AssetPackId, model.BarcodeValue);
            // The name carries the current local time as year, month and day, then hour and
            // minute, so exports made in the same minute share a name.
            string fileName = "MimerexAssetCheck-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".xlsx";
            return File(body.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
        }

        [AccessAuthorize(Roles = "AssetAdministrator,AssetManager,Accountant",
            RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandIA)]
        public ActionResult Import(int assetPackId)
        {
            return View("Import", assetPackId);
        }

        [HttpPost]
        [AccessAuthorize(Roles = "AssetAdministrator,AssetManager,Accountant",
            RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandIA)]
        public ActionResult Import(HttpPostedFileBase file, int assetPackId)
        {
            // Any failure, including a missing file, shows the result view with false in place of
            // the import result.
            try
            {
                var inputStream = file.InputStream;
                return View("~/Views/AssetCheck/ImportResult.cshtml",
                    AssetCheckExportImportModel.ImportFromExcel(inputStream, assetPackId));
            }
            catch (Exception)
            {
                return View("~/Views/AssetCheck/ImportResult.cshtml", false);
            }
        }

        /// <summary>
        /// Returns the cached answer for the current person id, so each person gets a separate
        /// lazily loaded entry inside one cached map.
        /// </summary>
        public static bool GetInventoryOpened()
        {
            // The value 120 and the other arguments are passed as they are to CacheUtil. The
            // loader ignores its PersonId argument and queries with the current principal's
            // UserNodeId.
            return CacheUtil.GetOrCreateCachedItem(InventoryOpenedCacheId, () => new LazyLoadMap<int, bool>(PersonId =>
            {
                using (var scope = ConnectionScope.Get())
                {
                    // The core union takes two sets. The first is nodes below the user at any
                    // depth in tblNodeParent, unless a property of kind code 145 on them points to
                    // another node. The second is nodes whose kind-145 property points to the user
                    // and that are not below the user. Those nodes are joined to the lowest
                    // inventory asset id per node among unclosed inventories whose pack has Web =
                    // 1. Any match gives 1, and a missing row becomes false.
                    return scope.Connection.Query<bool?>(@"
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
	join tblInventoryAsset ia on ia.intInventoryAssetId=inv.InventoryAssetId",
                        new {userNodeId = PersonPrincipal.Current.UserNodeId}, scope.Transaction).FirstOrDefault() ??
                           false;
                }

            }), 120, 0, false).GetOrCreateValue(PersonPrincipal.CurrentPersonId);
        }
    }

    /// <summary>
    /// Row shape posted to Save. The fields are strings so that values which fail to parse fall
    /// back to null instead of failing deserialization.
    /// </summary>
    public class InventoryAsset
    {
        public int id { get; set; }
        public string found { get; set; }
        public string note { get; set; }
        public string reasonId { get; set; }
    }
}

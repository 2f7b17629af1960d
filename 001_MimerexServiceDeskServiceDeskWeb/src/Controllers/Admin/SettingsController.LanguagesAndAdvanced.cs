using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using Dapper;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Mimerex.API.Common.Repository;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Settings;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Settings;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Settings' pages: Languages and time zone (with the document for translation), Integrated
    /// authentication (IP ranges) and Advanced (editable tProperty settings).
    /// </summary>
    public partial class SettingsController
    {
        #region Languages and time zone

        /// <summary>
        /// The texts of the records that tLocalization translates (sTable.sAttribute of row iRecordId),
        /// in the order the document for translation lists them: table.column, its key, the live rows.
        /// </summary>
        private static readonly ExportItem[] TranslatedTexts =
        {
            new ExportItem("tString.mString", "iStringId", null),
            new ExportItem("tEmailTemplate.mSubject", "id", null),
            new ExportItem("tEmailTemplate.mTextBody", "id", null),
            new ExportItem("tHdSection.sHdSectionShort", "iHdSectionId", "dHdSectionRemoved IS NULL"),
            new ExportItem("tHdSection.mHdSectionDesc", "iHdSectionId", "dHdSectionRemoved IS NULL"),
            new ExportItem("tHdSection.Keywords", "iHdSectionId", "dHdSectionRemoved IS NULL"),
            new ExportItem("tSla.sSla", "iSlaId", "dSlaRemoved IS NULL"),
            new ExportItem("tSla.mSlaDesc", "iSlaId", "dSlaRemoved IS NULL"),
            new ExportItem("TicketState.TicketState", "id", "Removed IS NULL"),
            new ExportItem("TicketState.Description", "id", "Removed IS NULL"),
            new ExportItem("TicketState.SolverInstructions", "id", "Removed IS NULL"),
            new ExportItem("TicketState.CustomMessageForApproverTemplate", "id", "Removed IS NULL"),
            new ExportItem("TicketState.CustomNotificationForRequesterTemplate", "id", "Removed IS NULL"),
            new ExportItem("TicketType.TicketType", "id", null),
            new ExportItem("TicketType.Description", "id", null),
            new ExportItem("TicketTagType.Name", "id", null),
            new ExportItem("TicketAlertType.MsgTemplateNoParams", "id", null),
            new ExportItem("TicketAlertType.MsgTemplateParam1", "id", null),
            new ExportItem("tColumnValue.mColumnValue", "iColumnValueId", null),
            new ExportItem("tColumnValue.ColumnValueShort", "iColumnValueId", null),
            new ExportItem("NewTicketFormSection.Name", "id", null),
            new ExportItem("tblKind.txtName", "intKindId", null),
            new ExportItem("tblClass.txtClass", "intClassId", null),
            new ExportItem("AssetCheckReason.Name", "id", null),
        };

        /// <summary>A language's column of the document: its name and, in brackets, its id.</summary>
        private static readonly Regex LocaleHeader = new Regex(@"\[(\d+)\]\s*$");

        [AccessAuthorize(Roles = "Administrator")]
        public ActionResult LanguagesAndTimeZone()
        {
            return LanguagesAndTimeZonePage(LanguagesAndDefaultTimeZoneModel.Get());
        }

        private ActionResult LanguagesAndTimeZonePage(LanguagesAndDefaultTimeZoneModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.LanguagesAndTimeZone);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/languages-and-time-zone");
            ViewBag.AddLanguages = AddLanguageModel.Suggest("").Select(l => new SelectListItem { Value = l.iLocaleId.ToString(), Text = l.sLocale }).ToList();
            ViewBag.TimeZone = new ModifyDefaultTimeZoneModel();
            return View("LanguagesAndTimeZone", model);
        }

        /// <summary>The languages not yet offered whose name contains the pattern (id and name).</summary>
        [AccessAuthorize(Roles = "Administrator")]
        public JsonResult SuggestLanguage(string pattern)
        {
            return Json(AddLanguageModel.Suggest(pattern).Select(l => new { id = (int)l.iLocaleId, name = (string)l.sLocale }), JsonRequestBehavior.AllowGet);
        }

        [HttpPost, ValidateAntiForgeryToken, AccessAuthorize(Roles = "Administrator")]
        public ActionResult AddLanguage(AddLanguageModel model)
        {
            AddLanguageModel.Enable(model.iLocaleId);
            // The texts of ticket types, tags and alerts are kept for each enabled language.
            using (ScopeInfo scope = ConnectionScope.Get())
                scope.Connection.Execute("exec spRebuildLocalizationCache", null, scope.Transaction);
            return RedirectToAction("LanguagesAndTimeZone");
        }

        [HttpPost, ValidateAntiForgeryToken, AccessAuthorize(Roles = "Administrator")]
        public ActionResult DisableLanguage(int id)
        {
            LanguagesAndDefaultTimeZoneModel.Disable(id);
            return RedirectToAction("LanguagesAndTimeZone");
        }

        [HttpPost, ValidateAntiForgeryToken, AccessAuthorize(Roles = "Administrator")]
        public ActionResult ModifyDefaultTimeZone(ModifyDefaultTimeZoneModel model)
        {
            model.SetNewDefaultTimeZone(model.DefaultTimeZone);
            return RedirectToAction("LanguagesAndTimeZone");
        }

        /// <summary>
        /// The document for translation: a workbook whose rows are the translated texts (Key: the
        /// AttributeKey table|id|attribute; the text in the database's language), with a column of
        /// each offered language ("name [id]") holding its translation, to be filled in and imported.
        /// </summary>
        [AccessAuthorize(Roles = "Administrator")]
        public ActionResult ExportLanguages()
        {
            var model = LanguagesAndDefaultTimeZoneModel.Get();
            List<ExportLocaleModel> texts = new List<ExportLocaleModel>();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                for (int i = 0; i < TranslatedTexts.Length; i++)
                {
                    ExportItem item = TranslatedTexts[i];
                    string[] column = item.TableColumn.Split('.'), alias = item.AliasTableColumn.Split('.');
                    texts.AddRange(scope.Connection.Query<ExportLocaleModel>(
                        $"SELECT {item.KeyColumn} AS iRecordId, @sTable AS sTable, @sAttribute AS sAttribute, CAST({column[1]} AS nvarchar(max)) AS sValue, @iOrder AS iOrder " +
                        $"FROM {column[0]} WHERE {column[1]} IS NOT NULL" + (item.Condition != null ? " AND " + item.Condition : "") + $" ORDER BY {item.KeyColumn}",
                        new { sTable = alias[0], sAttribute = alias[1], iOrder = i }, scope.Transaction).Where(t => t.sValue.Trim() != ""));
                }
                var translations = scope.Connection.Query<LocaleChildModel>("SELECT iLocalizationId, iRecordId, sTable, sAttribute, iLocaleId, mLocalization FROM tLocalization WHERE iLocaleId IN @locales",
                    new { locales = model.Languages.Select(l => l.iLocaleId).ToList() }, scope.Transaction).ToLookup(t => t.AttributeKey, StringComparer.OrdinalIgnoreCase);
                texts.ForEach(t => t.translations = translations[t.AttributeKey].ToList());
            }

            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("Translation");
            IRow header = sheet.CreateRow(0);
            header.CreateCell(0).SetCellValue("Key");
            header.CreateCell(1).SetCellValue(model.DatabaseLanguage);
            for (int l = 0; l < model.Languages.Count; l++)
                header.CreateCell(l + 2).SetCellValue($"{model.Languages[l].sLocale} [{model.Languages[l].iLocaleId}]");
            int r = 1;
            foreach (ExportLocaleModel text in texts.OrderBy(t => t.iOrder))
            {
                IRow row = sheet.CreateRow(r++);
                row.CreateCell(0).SetCellValue(text.AttributeKey);
                row.CreateCell(1).SetCellValue(text.GetCleanedValue());
                for (int l = 0; l < model.Languages.Count; l++)
                    row.CreateCell(l + 2).SetCellValue(text.translations.FirstOrDefault(t => t.iLocaleId == model.Languages[l].iLocaleId)?.mLocalization ?? "");
            }
            using (MemoryStream stream = new MemoryStream())
            {
                workbook.Write(stream, true);
                return File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Translation.xlsx");
            }
        }

        /// <summary>
        /// The document for translation filled in (ExportLanguages'): each translation given in a
        /// language's column is stored in tLocalization (a new one, or a changed one, which then needs
        /// no update), and the texts in each language are made again; the page tells how many were stored.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken, AccessAuthorize(Roles = "Administrator")]
        public ActionResult ImportLanguages(HttpPostedFileBase file)
        {
            var model = LanguagesAndDefaultTimeZoneModel.Get();
            var offered = new HashSet<int>(model.Languages.Select(l => l.iLocaleId));
            var translated = new HashSet<string>(TranslatedTexts.Select(t => t.AliasTableColumn.Replace('.', '|')), StringComparer.OrdinalIgnoreCase);
            ISheet sheet = new XSSFWorkbook(file.InputStream).GetSheetAt(0);
            IRow header = sheet.GetRow(0);
            var columns = new Dictionary<int, int>();
            for (int c = 2; c < header.LastCellNum; c++)
            {
                Match id = LocaleHeader.Match(header.GetCell(c)?.ToString() ?? "");
                if (id.Success && offered.Contains(int.Parse(id.Groups[1].Value)))
                    columns[c] = int.Parse(id.Groups[1].Value);
            }

            List<ImportLocaleModel> imported = new List<ImportLocaleModel>();
            for (int r = 1; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                string[] key = (row?.GetCell(0)?.ToString() ?? "").Split('|');
                if (key.Length != 3 || !int.TryParse(key[1], out int recordId) || !translated.Contains(key[0] + "|" + key[2]))
                    continue;
                foreach (var column in columns)
                {
                    string text = row.GetCell(column.Key)?.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                        imported.Add(new ImportLocaleModel { sTable = key[0], iRecordId = recordId, sAttribute = key[2], sValue = row.GetCell(1)?.ToString(), iLocaleId = column.Value, mLocalization = text });
                }
            }

            int stored = 0;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var existing = scope.Connection.Query<LocaleChildModel>("SELECT iLocalizationId, iRecordId, sTable, sAttribute, iLocaleId, mLocalization, NeedsUpdate FROM tLocalization WHERE iLocaleId IN @locales",
                    new { locales = offered.ToList() }, scope.Transaction).GroupBy(t => t.RowKey, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                foreach (ImportLocaleModel translation in imported)
                {
                    if (!existing.TryGetValue(translation.RowKey, out LocaleChildModel current))
                        scope.Connection.Execute("INSERT INTO tLocalization (sTable, sAttribute, iRecordId, iLocaleId, mLocalization, NeedsUpdate) VALUES (@sTable, @sAttribute, @iRecordId, @iLocaleId, @mLocalization, 0)", translation, scope.Transaction);
                    else if (current.mLocalization != translation.mLocalization || current.NeedsUpdate)
                        scope.Connection.Execute("UPDATE tLocalization SET mLocalization = @mLocalization, NeedsUpdate = 0 WHERE iLocalizationId = @id", new { translation.mLocalization, id = current.iLocalizationId }, scope.Transaction);
                    else
                        continue;
                    stored++;
                }
                scope.Connection.Execute("exec spRebuildLocalizationCache", null, scope.Transaction);
            }

            model.ImportComplete = stored;
            return LanguagesAndTimeZonePage(model);
        }

        #endregion

        #region Integrated authentication

        [AccessAuthorize(Roles = "Administrator", HideInSaaS = true)]
        public ActionResult IntegratedAuthentication()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.IntegratedAuthentication, 0);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/integrated-authentication");
            return View(new SettingsIntegratedAuthenticationModel());
        }

        /// <summary>The form of an IP range (a new one for id 0), opened as a popup.</summary>
        [AccessAuthorize(Roles = "Administrator", HideInSaaS = true)]
        public ActionResult IPRange(int id = 0)
        {
            return PartialView(SettingsIPRangeModel.Get(id));
        }

        /// <summary>The IP range stored (its addresses valid, from not above to); else the form with the mistake.</summary>
        [HttpPost, ValidateAntiForgeryToken, AccessAuthorize(Roles = "Administrator", HideInSaaS = true)]
        public ActionResult IPRange(SettingsIPRangeModel model)
        {
            bool valid = IPAddress.TryParse(model.FromIPAddress ?? "", out IPAddress from) && from.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
            if (!model.UseOneAddress)
                valid = valid && IPAddress.TryParse(model.ToIPAddress ?? "", out IPAddress to) && to.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && Infrastructure.Person.IPStringToLong(model.FromIPAddress) <= Infrastructure.Person.IPStringToLong(model.ToIPAddress);
            if (!valid)
            {
                ModelState.AddModelError("FromIPAddress", Localization.InvalidIPRange);
                return PartialView(model);
            }
            SettingsIPRangeModel.Save(model);
            return Json(true);
        }

        [HttpPost, ValidateAntiForgeryToken, AccessAuthorize(Roles = "Administrator", HideInSaaS = true)]
        public ActionResult DeleteIPRanges(string ids)
        {
            return Json(SettingsIPRangeModel.Delete(ids));
        }

        #endregion

        #region Advanced

        public ActionResult Advanced()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.AdvancedIndex, new AdvancedSettingsHelper());
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/advanced");
            return View(new AdvancedViewModel());
        }

        /// <summary>The form of a setting (a row of the Advanced list by its tProperty id, or a new one), opened as a popup.</summary>
        public ActionResult AdvancedSetting(int id = 0)
        {
            string name = null;
            if (id > 0)
                using (ScopeInfo scope = ConnectionScope.Get())
                    name = scope.Connection.ExecuteScalar<string>("SELECT sProperty FROM tProperty WHERE id = @id", new { id }, scope.Transaction);
            var repository = new PropertyRepository();
            var model = new AddAdvancedSettingViewModel(repository, name);
            model.Value = AdvancedModel.EditableProperties.FirstOrDefault(p => p.DbName == name)?.GetPropertyValue(repository);
            return PartialView(model);
        }

        /// <summary>The value of the chosen editable setting stored.</summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult AdvancedSetting(AddAdvancedSettingViewModel model)
        {
            var property = AdvancedModel.EditableProperties.FirstOrDefault(p => p.DbName == model.Name);
            if (property == null)
                return HttpNotFound();
            property.SetPropertyValue(model.Value ?? "", new PropertyRepository());
            return Json(true);
        }

        /// <summary>The chosen settings of the Advanced list (their tProperty ids) removed: each takes its default again.</summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult DeleteAdvancedSettings(string ids)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
                scope.Connection.Execute("DELETE FROM tProperty WHERE id IN @ids AND sProperty IN @names",
                    new { ids = ids.ToIntList(), names = AdvancedModel.EditableProperties.Select(p => p.DbName).ToList() }, scope.Transaction);
            return Json(true);
        }

        #endregion
    }
}

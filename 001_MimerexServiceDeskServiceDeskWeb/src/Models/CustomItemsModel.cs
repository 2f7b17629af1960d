/*
 * Backs the custom item administration pages. CustomItemsModel only wraps the grid.
 * CustomItemEditModel extends tColumn with form fields: GetById maps the stored length onto Length
 * and MaximumLength, and Validate adds model-state errors. PrepareNewItem sets defaults for a new
 * item. CreateOrUpdate either copies the editable fields onto the existing row and resynchronizes
 * localized values, or fixes the flags by type, creates the column through a stored procedure,
 * reads back the new id and evicts the cached schema entry.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.API.Common.Model;
using Mimerex.API.Utils;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class CustomItemsModel
    {
        public CustomItemsGrid Grid { get; set; }

        public CustomItemsModel()
        {
            // The grid constructor already declares its columns and loads their state.
            Grid = new CustomItemsGrid();
        }
    }

    /// <summary>
    /// Model pro upravu vlastních dat - edit, create
    /// </summary>
    public class CustomItemEditModel : tColumn
    {
        #region Requred
        [Required]
        public override string sTitle { get => base.sTitle; set => base.sTitle = value; }
        [Required]
        public override string sColumn { get => base.sColumn; set => base.sColumn = value; }
        #endregion

        [Display(Name = nameof(Localization.Order2), ResourceType = typeof(Localization))]
        public override double nOrder { get; set; }

        [Display(Name = nameof(Localization.SourceGroup), ResourceType = typeof(Localization))]
        public override int? RoleId { get => base.RoleId; set => base.RoleId = value; }

        //==========================================================================================
        // Parametry pro čtení-zápis SQL formátu

        #region for View
        /// <summary>
        /// Seznam SQL datových typů pro comboBox
        /// </summary>
        public IEnumerable<SelectListItem> DbTypeList
        {
            get
            {
                var list = new List<SelectListItem>();
                list.Add(new SelectListItem() { Text = "bit", Value = "bit" });
                list.Add(new SelectListItem() { Text = "date", Value = "date" });
                list.Add(new SelectListItem() { Text = "datetime", Value = "datetime" });
                list.Add(new SelectListItem() { Text = "float", Value = "float" });
                list.Add(new SelectListItem() { Text = "int", Value = "int" });
                // nvarchar is preselected, which matches the default length of 256 set by
                // PrepareNewItem.
                list.Add(new SelectListItem() { Text = "nvarchar", Value = "nvarchar", Selected = true });
                // "user" is not an SQL type. For it, Validate requires a RoleId, and it is the
                // only type for which CreateOrUpdate keeps RoleId.
                list.Add(new SelectListItem() { Text = "user", Value = "user" });
                return list;
            }
        }
        /// <summary>
        /// Seznam jmen tabulek pro comboBox
        /// - ziska z aplikacni tridy API.Common.Model.CustomTables.KeyMapping
        /// </summary>
        public IEnumerable<SelectListItem> TableList
        {
            get
            {
                var list = new List<SelectListItem>();
                foreach (var item in CustomTables.KeyMapping)
                {
                    // The table names come from the keys of CustomTables.KeyMapping, and
                    // tHdTicketCust is preselected.
                    list.Add(new SelectListItem() { Text = item.Key, Value = item.Key, Selected = item.Key == "tHdTicketCust" });
                }
                return list;
            }
        }
        #endregion

        /// <summary>
        /// Jméno datového typu pro SQL select
        /// </summary>
        [Display(Name = nameof(Localization.Type), ResourceType = typeof(Localization))]
        public virtual string DbTypeName { get; set; }

        /// <summary>
        /// Délka datového typu nvarchar v SQL formátu
        /// </summary>
        [Display(Name = nameof(Localization.Length), ResourceType = typeof(Localization))]
        public virtual int? Length { get; set; }

        /// <summary>
        /// Indikace max pro datový typ nvarchar v SQL formátu
        /// </summary>
        public virtual bool MaximumLength { get; set; }

        public bool IsNew
        {
            get
            {
                // An unsaved item has id 0, so any id below 1 counts as new.
                return iColumnId < 1;
            }
        }
        //==========================================================================================

        #region Methods

        /// <summary>
        /// Jediný konstruktor pouze pro mapovani z db.
        /// </summary>
        public CustomItemEditModel() { }

        public static CustomItemEditModel GetById(int id)
        {
            const string SELECT_SQL = "select * from tColumn where iColumnId = @id";
            using (var scope = ConnectionScope.Get())
            {
                // Expects a row for the id, because the result is used at once without a null
                // check.
                CustomItemEditModel col = scope.Connection.Query<CustomItemEditModel>(SELECT_SQL, new { id }, scope.Transaction).FirstOrDefault();
                col.DbTypeName = col.Type;
                // For example, DbLength 100 gives Length 100 and MaximumLength false. DbLength -1
                // or null gives a null Length and MaximumLength true. DbLength 0 gives a null
                // Length and MaximumLength false.
                int dblength = col.DbLength ?? -1;
                col.Length = dblength > 0 ? dblength : new int?();
                col.MaximumLength = (dblength == -1);
                return col;
            }
        }

        /// <summary>
        /// Validace záznamu.
        /// </summary>
        internal void Validate(ModelStateDictionary modelState, bool checkColName = false)
        {
            #region Kontroly
            if (IsNew)
            {
                // A duplicate name is checked only for new items, because the update path never
                // changes sColumn.
                if (ExistsColumn(sColumn) != 0)
                {
                    modelState.AddModelError("sColumn", Localization.ColumnExists);
                }
            }
            // An nvarchar column needs an explicit length unless "max" is checked.
            if (!Length.HasValue && DbTypeName == "nvarchar" && !MaximumLength)
            {
                modelState.AddModelError("Length", Localization.FillInThisField);
            }

            // The name must start with a letter. The strict identifier pattern applies only when
            // checkColName is set. For example, "1abc" always fails, but "a-b" fails only under
            // checkColName.
            if (string.IsNullOrEmpty(sColumn) || !char.IsLetter(sColumn.FirstOrDefault())
                || (checkColName && !Regex.Match(sColumn, @"^[a-zA-Z_][a-zA-Z0-9_]*$").Success))
            {
                modelState.AddModelError("sColumn", Localization.InvalidFormat);
            }

            if (ExistsTitle(sTitle))
            {
                modelState.AddModelError("sTitle", Localization.TitleExists);
            }

            // A user-type column must name the role whose members it offers.
            if (DbTypeName == "user")
            {
                if (!RoleId.HasValue)
                {
                    modelState.AddModelError("RoleId", Localization.FillInThisField);
                }
            }

            #endregion
        }

        public void PrepareNewItem()
        {
            // The order is placed after the current highest value. For example, with a maximum of
            // 7, the new item gets 8.
            nOrder = getNextOrder();
            Length = 256;
        }

        private double getNextOrder()
        {
            using (var scope = ConnectionScope.Get())
            {
                // On an empty table, ISNULL turns the missing maximum into 0, so the first order
                // is 1.
                return scope.Connection.ExecuteScalar<double>("SELECT ISNULL(MAX(nOrder), 0) + 1 FROM tColumn", transaction: scope.Transaction);
            }
        }
        
        public void CreateOrUpdate(bool generateName = false)
        {
            #region convert value
            using var scope = ConnectionScope.Get();

            // Editing copies only the listed fields. The table, column name, type, length and
            // multiline flag stay as they were created.
            if (iColumnId != 0)
            {
                //edit
                tColumn col = tColumn.GetById(iColumnId);
                // The change is detected before Localize is overwritten on the loaded row.
                bool changeLocalization = !(col.Localize == Localize);
                col.bUseColumnValue = bUseColumnValue;
                col.Localize = Localize;
                col.mDescription = mDescription;
                col.nOrder = nOrder;
                col.sTitle = sTitle;
                col.RoleId = RoleId;
                scope.Connection.Update<tColumn>(col, scope.Transaction);

                if (changeLocalization)
                {
                    // The row is saved before this MERGE, so the join sees the new Localize value.
                    // The MERGE builds one row for each value and locale, using the localized text
                    // or else the raw value. It updates existing rows and inserts missing ones. It
                    // deletes this column's rows that no longer appear, so turning Localize off
                    // removes them all, because the Localize = 1 join then produces nothing.
                    string localizedColumnValuesQuery =
                    @"
MERGE ColumnValueLoc AS t
USING
(
    SELECT
        cv.iColumnValueId AS ColumnValueId,
        cv.liColumnId AS ColumnId,
        loc.iLocaleId AS LocaleId,
        ISNULL(l1.mLocalization, cv.mColumnValue) AS ColumnValue,
        ISNULL(l2.mLocalization, cv.ColumnValueShort) AS ColumnValueShort
    FROM tColumnValue AS cv
    INNER JOIN tColumn c ON c.iColumnId = cv.liColumnId AND c.Localize = 1
    CROSS JOIN tLocale AS loc
    LEFT JOIN tLocalization AS l1 ON l1.sTable = 'tColumnValue' AND l1.sAttribute = 'mColumnValue' AND l1.iRecordId = cv.iColumnValueId AND l1.iLocaleId = loc.iLocaleId
    LEFT JOIN tLocalization AS l2 ON l2.sTable = 'tColumnValue' AND l2.sAttribute = 'ColumnValueShort' AND l2.iRecordId = cv.iColumnValueId AND l2.iLocaleId = loc.iLocaleId
    WHERE cv.liColumnId = @iColumnId
) AS s
ON s.ColumnId = t.ColumnId AND s.ColumnValueId = t.ColumnValueId AND s.LocaleId = t.LocaleId
WHEN MATCHED THEN UPDATE SET ColumnValue = s.ColumnValue, ColumnValueShort = s.ColumnValueShort
WHEN NOT MATCHED BY target THEN INSERT (ColumnValueId, ColumnId, LocaleId, ColumnValue, ColumnValueShort)
    VALUES (s.ColumnValueId, s.ColumnId, s.LocaleId, s.ColumnValue, s.ColumnValueShort)
WHEN NOT MATCHED BY source AND t.ColumnId = @iColumnId THEN DELETE
;";
                    scope.Connection.Query(localizedColumnValuesQuery, new { iColumnId = iColumnId }, scope.Transaction);
                }

                // Editing ends here, so the type-based normalization and the insert apply only to
                // new columns.
                return;
            }

            //create new
            int? maxLength = DbTypeName == "nvarchar" ? (MaximumLength ? -1 : Length) : null;

            // Clears the options each type cannot support before the insert. An unlisted type
            // keeps the flags it was given.
            switch (DbTypeName)
            {
                case "nvarchar":
                    // A multiline nvarchar column can be neither localized nor limited to a value
                    // list.
                    if (Multiline)
                    {
                        Localize = false;
                        bUseColumnValue = false;
                    }
                    // Only columns on tHdTicketCust may be localized. The same rule applies to
                    // int.
                    if(sTable != "tHdTicketCust")
                    {
                        Localize = false;
                    }
                    RoleId = null;
                    break;
                case "datetime":
                case "bit":
                case "float":
                case "date":
                    Multiline = false;
                    Localize = false;
                    bUseColumnValue = false;
                    RoleId = null;
                    break;
                case "user":
                    Multiline = false;
                    Localize = false;
                    bUseColumnValue = false;
                    break;
                case "int":
                    Multiline = false;
                    if (sTable != "tHdTicketCust")
                    {
                        Localize = false;
                    }
                    RoleId = null;
                    break;
            }
            #endregion

            var dynamParams = new DynamicParameters();
            // With generateName set, the stored name is derived from the entered one by GetName,
            // and the rest of this method uses that name.
            string columnName = generateName ? GetName(sColumn) : sColumn;
            dynamParams.Add("@sTable", sTable, System.Data.DbType.String);
            dynamParams.Add("@sColumn", columnName, System.Data.DbType.String);
            dynamParams.Add("@sTitle", sTitle, System.Data.DbType.String);
            dynamParams.Add("@mDescription", mDescription, System.Data.DbType.String);
            dynamParams.Add("@nOrder", nOrder, System.Data.DbType.Double);
            dynamParams.Add("@bUseColumnValue", bUseColumnValue, System.Data.DbType.Boolean);
            dynamParams.Add("@sType", DbTypeName, System.Data.DbType.String);
            dynamParams.Add("@nLength", maxLength, System.Data.DbType.Int32);
            dynamParams.Add("@Multiline", Multiline, System.Data.DbType.Boolean);
            dynamParams.Add("@Localize", Localize, System.Data.DbType.Boolean);
            dynamParams.Add("@RoleId", RoleId, System.Data.DbType.Int32);
            scope.Connection.Execute("spCustomColumn_Add", dynamParams, commandType: CommandType.StoredProcedure);
            // The id is read back by column name and table, because the stored procedure call does
            // not return it.
            iColumnId = tColumn.GetByTableName(columnName, sTable).iColumnId;

            //clear cache for ColumnSchema
            if (CacheUtil.TryGetFromCache(ColumnSchemaCacheId, out LazyLoadMap<System.Tuple<string, string>, tColumn> loadMap))
                loadMap.RemoveKey(System.Tuple.Create(sTable, columnName));
        }

        /// <summary>
        /// Vrací upravený nový název sloupce v nativním tvaru pro aplikaci.
        /// Berou se prvních 20 znaků.
        /// </summary>
        /// <param name="name"></param>
        public string GetName(string name)
        {
            // For example, the regex steps turn "A-b  c" into "A_b__c" and then "A_b_c". The
            // result is cut to 20 characters.
            string nativeName = StringLib.PascalCase(StringLib.StripDiacritics(name));
            //odstraní nepovolene znaky a podtrzitka navic
            nativeName = Regex.Replace(nativeName, "[^A-Za-z0-9]", "_");
            nativeName = Regex.Replace(nativeName, "_+", "_");
            nativeName = new string(nativeName.Take(20).ToArray());

            int num = ExistsColumn(nativeName);
            // A taken name gets the next tColumn identity appended. For example, if "Foo" exists
            // and the identity is 41, the result is "Foo42". The suffixed name is not checked
            // again.
            return num == 0 ? nativeName : string.Format(@"{0}{1}", nativeName, num);
        }

        public int ExistsColumn(string columnName)
        {
            using var scope = ConnectionScope.Get();
            // Returns 0 when no live column of this table matches, comparing without regard to
            // case or accents. Otherwise it returns the next identity value, not a count.
            return scope.Connection.ExecuteScalar<int>
                ("SELECT (Select IDENT_CURRENT('tColumn') + 1) FROM tColumn WHERE sColumn = @columnName COLLATE Latin1_General_CI_AI AND sTable = @tableName AND Removed IS NULL"
                     , new { columnName, tableName = sTable }, scope.Transaction);
        }

        public bool ExistsTitle(string titleItem)
        {
            var column = tColumn.GetById(iColumnId, false);

            // A title equal to the one already stored counts as free. The check compares the
            // sTitle property, not the argument.
            if (column != null && column.sTitle == sTitle)
                return false;
            using (var scope = ConnectionScope.Get())
            {
                // The item's own row is excluded, and removed columns do not count.
                if (scope.Connection.ExecuteScalar<int>("SELECT COUNT(1) FROM tColumn WHERE sTitle = @titleItem AND sTable = @tableName AND Removed IS NULL and iColumnId != @columnId",
                    new { titleItem, tableName = sTable, columnId = iColumnId }, scope.Transaction) > 0)
                    return true;
            }

            var rep = new CustomItemRepository();

            // Even with no clash in tColumn, the title counts as taken if the repository finds it
            // in a query view of the table.
            return rep.ExistsColumnInAnyQueryView(sTable, sTitle);
        }
        #endregion
    }
}

/*
 * Holds one column's definition and its current value, and reads a posted form value for that
 * column from the request, converting it by the column's SQL type. Parse failures are recorded in
 * ModelState, or thrown as FormatException when no ModelState is given. ColumnValueWithCustom
 * narrows this to text and integer columns backed by a value list: it checks assigned values
 * against the column type and resolves display text from vColumnValueLoc, in either the current
 * person's locale or a given one. Suggest builds a form field's picker attributes, and
 * ColumnValueEqualityComparer treats values of the same table and column as equal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using AutoMapper;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    public class ColumnValue
    {
        private object _value;
        public tColumn Column { get; set; }
        public object OriginalValue { get; set; }
        public virtual object Value
        {
            get { return _value; }
            set
            {
                _value = value;
            }
        }
        
        /// <summary>
        /// Set by FetchValue from the posted "&lt;prefix&gt;.&lt;sColumn&gt;.ValueEnabled" field,
        /// and left unchanged when that field is missing or empty.
        /// </summary>
        public bool ValueEnabled { get; set; }
        public bool Required { get; set; }

        /// <summary>
        /// The picker of the column's field (shared/SUGGEST.md): a user column offers its group's members
        /// (Person/SuggestPersonFromGroup), a value list with values of its own offers its values
        /// (CustomValues/Suggest: a text list's texts, a number list's value ids); other columns have none.
        /// sectionId: the service whose values a list offers (an id, or the selector of the form's service field).
        /// </summary>
        public IDictionary<string, object> Suggest(UrlHelper url, object sectionId = null)
        {
            // User columns are checked first, so even a ColumnValueWithCustom of user type gets
            // person suggestions, filtered by the column's RoleId.
            if (Column.ColumnType == tColumn.ColumnTypeValue.User)
                return new Dictionary<string, object> { ["data-suggest"] = url.Action("SuggestPersonFromGroup", "Person"), ["data-suggest-with"] = Newtonsoft.Json.JsonConvert.SerializeObject(new { roleId = Column.RoleId }) };
            // Only the custom subclass offers list values; a plain column of any other type
            // returns null, meaning the field gets no picker attributes.
            if (!(this is ColumnValueWithCustom))
                return null;
            // A text list keys and shows entries by the text itself, while any other type keys by
            // iColumnValueId and shows LocalizedColumnValue; for example, an Int column sends
            // ColumnType "int" and posts the chosen id.
            bool texts = Column.DbType == SqlDbType.NVarChar;
            return new Dictionary<string, object>
            {
                ["data-suggest"] = url.Action("Suggest", "CustomValues"),
                ["data-suggest-key"] = texts ? "mColumnValue" : "iColumnValueId",
                ["data-suggest-text"] = texts ? "mColumnValue" : "LocalizedColumnValue",
                ["data-suggest-with"] = Newtonsoft.Json.JsonConvert.SerializeObject(new { ColumnId = Column.iColumnId, SectionId = sectionId, ColumnType = texts ? "string" : "int" })
            };
        }

        #region Fetch Value

        /// <summary>
        /// Reads "&lt;prefix&gt;.&lt;sColumn&gt;.Value" and returns null when it is missing or
        /// empty. For example, with prefix "Ticket" and column "Priority", the text "abc" on an Int
        /// column adds an error under "Ticket.Priority.Value" and returns an Exception holding
        /// "abc". Callers therefore have to check the result's type, not just whether it is null.
        /// </summary>
        public virtual object FetchValue(HttpContextBase context, string variablePrefix, ModelStateDictionary ModelState)
        {
            object value = null;

            string isValueEnabled = context.Request.Params[variablePrefix + "." + Column.sColumn + ".ValueEnabled"];
            if (!string.IsNullOrEmpty(isValueEnabled)) {
                ValueEnabled = GetBoolValue(isValueEnabled);
            }

            string key = variablePrefix + "." + Column.sColumn + ".Value";
            string sValue = context.Request.Params[key];
            // Any DbType other than the five handled throws NotSupportedException, even when
            // nothing was posted.
            switch (Column.DbType) {
                case SqlDbType.Int:
                    if (!string.IsNullOrEmpty(sValue)) {
                        if (int.TryParse(sValue, out int intValue)) {
                            value = intValue;
                        }
                        else {
                            if (ModelState != null) {
                                ModelState.AddModelError(key, Localization.EnterNumberInRightFormatSentence);
                            }
                            else {
                                throw new FormatException(Column.sTitle + Localization.EnterNumberInRightFormat);
                            }

                            // The Exception is returned rather than thrown, which lets the raw
                            // text travel back with the invalid result.
                            value = new Exception(sValue);
                        }
                    }
                    break;
                case SqlDbType.Float:
                    if (!string.IsNullOrEmpty(sValue)) {
                        // double.TryParse with no culture argument uses the current culture, so
                        // the decimal separator it accepts follows the request thread's culture.
                        if (double.TryParse(sValue, out double floatValue)) {
                            value = floatValue;
                        }
                        else {
                            value = new Exception(sValue);

                            if (ModelState != null) {
                                ModelState.AddModelError(key, Localization.EnterNumberInRightFormatSentence);
                            }
                            else {
                                throw new FormatException(Column.sTitle + Localization.EnterNumberInRightFormat);
                            }
                        }
                    }
                    break;
                case SqlDbType.NVarChar:
                    if (!string.IsNullOrEmpty(sValue)) {
                        value = StringLib.ReplaceLineEndings(sValue, "\n");
                    }
                    break;
                case SqlDbType.Bit:
                    if (!string.IsNullOrEmpty(sValue)) {
                        value = GetBoolValue(sValue);
                    }
                    break;
                case SqlDbType.DateTime:
                    // CustomDateTimeModel reads the request under the same key and decides
                    // HasValue itself; sValue is only used here as the raw text inside the
                    // returned Exception.
                    CustomDateTimeModel cdtm = new CustomDateTimeModel(context, key);
                    if (cdtm.HasValue) {
                        if (cdtm.Validate()) {
                            value = cdtm.Value;
                        }
                        else {
                            value = new Exception(sValue);

                            if (ModelState != null) {
                                ModelState.AddModelError(key, Localization.InvalidFormat);
                            }
                            else {
                                throw new FormatException(Localization.InvalidFormat);
                            }
                        }
                    }
                    break;
                case SqlDbType.Date:
                    CustomDateTimeModel cdtm2 = new CustomDateTimeModel(context, key);
                    // Date differs from DateTime only in that NoTimezoneConversion is set before
                    // the value is read.
                    cdtm2.NoTimezoneConversion = true;
                    if (cdtm2.HasValue) {
                        if (cdtm2.Validate()) {
                            value = cdtm2.Value;
                        }
                        else {
                            value = new Exception(sValue);

                            if (ModelState != null) {
                                ModelState.AddModelError(key, Localization.InvalidFormat);
                            }
                            else {
                                throw new FormatException(Localization.InvalidFormat);
                            }
                        }
                    }
                    break;
                default:
                    throw new NotSupportedException();
            }
            return value;
        }

        /// <summary>
        /// Returns the default for null or empty text. Otherwise it is true for "true", or for a
        /// comma list whose first item is "true" (for example "true,false"). The comparison is
        /// case-sensitive, so "True" gives false.
        /// </summary>
        public static bool GetBoolValue (string text, bool defaultValue = false)
        {
            if (string.IsNullOrEmpty(text)) {
                return defaultValue;
            }

            return text == "true" || text.Split(new char[] { ',' })[0] == "true";
        }
        /// <summary>
        /// Looks up one row of vColumnValueLoc by id in the current person's locale; returns null
        /// when there is no such row.
        /// </summary>
        public static tColumnValue Get(int id)
        {
            using (var db = ConnectionScope.Get())
            {
                var columnValue = db.Connection.Query<tColumnValue>(
                    @"select * from vColumnValueLoc where iColumnValueId=@id and ColumnValueLocaleId = @columnValueLocaleId",
                    new { id = id, columnValueLocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                    db.Transaction).FirstOrDefault();
                return columnValue;
            }
        }

        #endregion
    }

    public class ColumnValueEqualityComparer : IEqualityComparer<ColumnValue>
    {

        /// <summary>
        /// Equality uses the table and column names only; values and all other column fields are
        /// ignored.
        /// </summary>
        public bool Equals(ColumnValue c1, ColumnValue c2)
        {
            return (c1.Column.sTable == c2.Column.sTable)
                && (c1.Column.sColumn == c2.Column.sColumn);
        }

        public int GetHashCode(ColumnValue obj)
        {
            // Null names are skipped, so two columns with the same null names still get the same
            // hash, consistent with Equals.
            int hash = 7;
            if (obj.Column != null) {
                if (obj.Column.sTable != null)
                    hash = hash * 23 + obj.Column.sTable.GetHashCode();
                if (obj.Column.sColumn != null)
                    hash = hash * 23 + obj.Column.sColumn.GetHashCode();
            }
            return hash;
        }
    }

    public class ColumnValueWithCustom : ColumnValue
    {

        /// <summary>
        /// Accepts null, a string only on an NVarChar column, or an int only on an Int column; any
        /// other combination throws ArgumentException and leaves the stored value unchanged.
        /// </summary>
        public override Object Value {
            get {
                return base.Value;
            }
            set {
                if (value == null) {
                    base.Value = null;
                    return;
                }

                if ((value is string) && (Column.DbType == SqlDbType.NVarChar)) {
                    base.Value = value;
                    return;
                }
                else if ((value.GetType() == typeof(int?) || value.GetType() == typeof(int))
                    && (Column.DbType == SqlDbType.Int)) {
                    base.Value = value;
                    return;
                }

                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Unlike the base method, this reads "&lt;prefix&gt;.&lt;sColumn&gt;" with no ".Value"
        /// suffix, and throws FormatException with the column name on bad numbers whether or not
        /// ModelState is given. Only Int and NVarChar columns are supported.
        /// </summary>
        public override object FetchValue(HttpContextBase context, string variablePrefix, ModelStateDictionary ModelState)
        {
            string sValue = context.Request.Params[variablePrefix + "." + Column.sColumn];

            object value = null;

            string isValueEnabled = context.Request.Params[variablePrefix + "." + Column.sColumn + ".ValueEnabled"];
            if (!string.IsNullOrEmpty(isValueEnabled)) {
                ValueEnabled = GetBoolValue(isValueEnabled);
            }

            switch (Column.DbType) {
                case SqlDbType.Int:
                    if (!string.IsNullOrEmpty(sValue)) {
                        if (int.TryParse(sValue, out int intValue)) {
                            value = intValue;
                        }
                        else {
                            throw new FormatException(Column.sColumn);
                        }
                    }
                    break;
                case SqlDbType.NVarChar:
                    if (!string.IsNullOrEmpty(sValue)) {
                        value = StringLib.ReplaceLineEndings(sValue, "\n");
                    }
                    break;
                default:
                    throw new NotSupportedException();
            }
            return value;
        }

        /// <summary>
        /// Text columns are looked up by their text and fall back to that raw text when no
        /// localized row exists. Integer columns are looked up by value id and give null when none
        /// matches.
        /// </summary>
        public string DisplayValue {
            get {
                if (Value == null) {
                    return null;
                }

                // Get display value for custom text field
                if (Column.DbType == SqlDbType.NVarChar) {
                    return GetStringValue((string)Value) ?? (string)Value;
                }
                else
                {
                    // Get display value for custom dropdown
                    return GetIndexedValue((int)Value);
                }
            }
        }

        /// <summary>
        /// Matches on mColumnValue and locale only, not on column. The first row's localized text
        /// is returned, or null when there is none; a null localeId uses the current person's
        /// locale.
        /// </summary>
        public static string GetStringValue(string value, int? localeId = null)
        {
            using (var db = ConnectionScope.Get())
            {
                string result = db.Connection.Query<string>(
                    "select LocalizedColumnValue from vColumnValueLoc where mColumnValue=@value and ColumnValueLocaleId = @columnValueLocaleId",
                    new { value = value, columnValueLocaleId = localeId.HasValue ? localeId.Value : PersonPrincipal.CurrentPerson.LocaleId() },
                    db.Transaction).FirstOrDefault();
                return result;
            }
        }
        /// <summary>
        /// Returns the localized text of the value id in the given locale (or the current
        /// person's), or null when no row matches.
        /// </summary>
        public static string GetIndexedValue(int index, int? localeId = null)
        {
            using (var db = ConnectionScope.Get())
            {
                string result = db.Connection.Query<string>(
                    @"select LocalizedColumnValue from vColumnValueLoc where iColumnValueId=@id and ColumnValueLocaleId = @columnValueLocaleId",
                    new { id = index, columnValueLocaleId = localeId.HasValue ? localeId.Value : PersonPrincipal.CurrentPerson.LocaleId() },
                    db.Transaction).FirstOrDefault();
                return result;
            }
        }
        /// <summary>
        /// Same resolution as DisplayValue, except that the caller picks the locale; a null
        /// localeId falls back to the current person's.
        /// </summary>
        public string DisplayValueLocalized(int? localeId)
        {
            if (Value == null) {
                return null;
            }

            // Get display value for custom text field
            if (Column.DbType == SqlDbType.NVarChar) {
                return GetStringValue((string)Value, localeId) ?? (string)Value;
            }
            else
            {
                // Get display value for custom dropdown
                return GetIndexedValue((int)Value, localeId);
            }
        }

        /// <summary>
        /// Delegates to CustomColumn.SuggestValues with the current person's locale and the top
        /// limit, then maps each result to tColumnValue. Because Select is lazy, the mapping runs
        /// only when the result is enumerated.
        /// </summary>
        public static IEnumerable<tColumnValue> SuggestValues(int id, int? sectionId, string query, int top = 100)
        {
            var values = CustomColumn.SuggestValues(id, sectionId, query, PersonPrincipal.CurrentPerson.LocaleId(), top);
            IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();
            return values.Select(v => mapper.Map<tColumnValue>(v));
        }

        /// <summary>
        /// Finds the value row of one column by its text in the current person's locale; returns
        /// null when absent.
        /// </summary>
        public static tColumnValue Get(int columnId, string value)
        {
            using (var db = ConnectionScope.Get()) {
                return db.Connection.Query<tColumnValue>(
                    "select * from vColumnValueLoc where liColumnId = @columnId and mColumnValue=@value and ColumnValueLocaleId = @columnValueLocaleId",
                    new { columnId = columnId, value = value, columnValueLocaleId = PersonPrincipal.CurrentPerson.LocaleId()},
                    db.Transaction).FirstOrDefault();
            }
        }
    }
}

/*
 * Backs the editor for a custom field stored as a column of tHdTicketCust. It turns a user-facing
 * field type plus flags into a SQL type and length, and turns a stored SQL type back into those.
 * GetById loads the base column through CustomItemEditModel.GetById, derives TypeName, IsFloat,
 * IsBit and AllowDifferentValues from its SqlDbType, and loads its value list when bUseColumnValue
 * is set. CreateOrUpdateColumnValues writes a posted JSON value list against the stored one.
 * CanBeEdited checks whether the column is used outside given sections. NewFieldColumnValues reads
 * the value rows and compares them by column id and value id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Repositories.CustomColumns;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Newtonsoft.Json;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.CustomExceptions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections
{
    public class NewFieldEditModel : CustomItemEditModel
    {
        [Display(Name = "FieldType", ResourceType = typeof(Resources.Localization))]
        public string TypeName { get; set; }

        /// <summary>
        /// Rebuilt on every read and sorted by localized text, so the order depends on the UI
        /// language. Text is the item marked Selected.
        /// </summary>
        public IEnumerable<SelectListItem> TypeList => new List<SelectListItem>
        {
            new SelectListItem()
            {
                Text = Resources.Localization.Number,
                Value = FieldTypes.Number.ToString()
            },

            new SelectListItem()
            {
                Text = Resources.Localization.Text,
                Value = FieldTypes.Text.ToString(),
                Selected = true
            },

            new SelectListItem()
            {
                Text = Resources.Localization.Choice,
                Value = FieldTypes.Choice.ToString()
            },

            new SelectListItem()
            {
                Text = Resources.Localization.DateTime,
                Value = FieldTypes.Date.ToString()
            }
        }.OrderBy(x => x.Text).ToList();

        public bool IsFloat { get; set; }
        public bool AllowDifferentValues { get; set; }

        public IEnumerable<NewFieldColumnValues> ColumnValues { get; set; } = new List<NewFieldColumnValues>();

        public bool IsBit { get; set; } = true;

        public override SqlDbType DbType
        {
            get
            {
                // An unparsable TypeName leaves the enum's default value in type, and that value
                // goes through the same switch.
                FieldTypes.TryParse(TypeName, out FieldTypes type);
                switch (type)
                {
                    case FieldTypes.Text:
                        return SqlDbType.NVarChar;
                    case FieldTypes.Number:
                        return IsFloat ? SqlDbType.Float : SqlDbType.Int;
                    case FieldTypes.Date:
                        return SqlDbType.DateTime;
                    case FieldTypes.Choice:
                        // IsBit defaults to true, so a new Choice field is Bit unless the flag is
                        // cleared. With IsBit false, AllowDifferentValues gives NVarChar and
                        // otherwise the type is Int.
                        return IsBit ? SqlDbType.Bit : AllowDifferentValues ? SqlDbType.NVarChar : SqlDbType.Int;
                    default:
                        return SqlDbType.NVarChar;
                }
            }
        }

        /// <summary>
        /// Reverse of DbType, used by GetById. Example: Int with a value list reads back as Choice,
        /// NVarChar without one as Text, Bit as Choice either way, and any unlisted type as Choice.
        /// </summary>
        public static FieldTypes ToUserFriendlyType(SqlDbType type, bool useColumnValue)
        {
            switch (type)
            {
                case SqlDbType.NVarChar:
                    return !useColumnValue ? FieldTypes.Text : FieldTypes.Choice;
                case SqlDbType.Bit:
                    return FieldTypes.Choice;
                case SqlDbType.Float:
                case SqlDbType.Int:
                    return !useColumnValue ? FieldTypes.Number : FieldTypes.Choice;
                case SqlDbType.DateTime:
                    return FieldTypes.Date;
                default:
                    return FieldTypes.Choice;
            }
        }

        /// <summary>
        /// Fixed table, and the column name below is taken directly from sTitle. Column.Variable
        /// adds the table prefix for exactly this table name.
        /// </summary>
        public override string sTable => "tHdTicketCust";
        public override string sColumn => sTitle;

        public override string DbTypeName => tColumn.DbTypeToString(DbType);

        public override bool MaximumLength => Multiline;

        /// <summary>
        /// 256 for Text and Choice, including a Choice stored as Bit or Int; null for every other
        /// type.
        /// </summary>
        public override int? Length
        {
            get
            {
                FieldTypes.TryParse(TypeName, out FieldTypes result);
                switch (result)
                {
                    case FieldTypes.Text:
                    case FieldTypes.Choice:
                        return 256;
                    default:
                        return null;
                }
            }
        }

        public string ColumnValuesString { get; set; }

        /// <summary>
        /// True when there are at most 100 values and none has a ParentValue. Count() and All()
        /// each enumerate ColumnValues.
        /// </summary>
        public bool ShowDragAndDropEditor => ColumnValues.Count() <= 100
            && ColumnValues.All(x => !x.ParentValue.HasValue);


        public static NewFieldEditModel GetById(int id)
        {
            using (ConnectionScope.Get())
            {
                var col = CustomItemEditModel.GetById(id);

                // Flags come from the stored SqlDbType, so DbType can map back to it. Example: an
                // Int column with a value list becomes Choice with IsBit and AllowDifferentValues
                // false, which DbType maps back to Int.
                var item = new NewFieldEditModel
                {
                    iColumnId = col.iColumnId,
                    sTitle = col.sTitle,
                    mDescription = col.mDescription,
                    Multiline = col.Multiline,
                    bUseColumnValue = col.bUseColumnValue,
                    IsFloat = col.DbType == SqlDbType.Float,
                    IsBit = col.DbType == SqlDbType.Bit,
                    Localize = col.Localize,
                    AllowDifferentValues = col.DbType == SqlDbType.NVarChar && col.bUseColumnValue,
                    TypeName = ToUserFriendlyType(col.DbType, col.bUseColumnValue).ToString()
                };

                // Values are loaded only for value-list columns; otherwise ColumnValues stays the
                // empty list from its initializer.
                if (item.bUseColumnValue)
                    item.ColumnValues = NewFieldColumnValues.GetColumnValuesById(item.iColumnId);
                return item;
            }
        }
        /// <summary>
        /// Syncs the stored value list with the posted JSON. The posted order sets nOrder starting
        /// at 1. Posted values whose id matches a stored one update it, the others are inserted.
        /// Stored values left unmatched are deleted. Any exception leaves ColumnValues empty and is
        /// passed on.
        /// </summary>
        public void CreateOrUpdateColumnValues(List<NewFieldColumnValues> columns)
        {
            try
            {
                // TypeNameHandling.None keeps the posted JSON from choosing which .NET types are
                // created.
                ColumnValues = JsonConvert.DeserializeObject<List<NewFieldColumnValues>>(ColumnValuesString,
                    new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.None,
                    });

                int order = 1;
                foreach (var col in ColumnValues)
                {
                    var check = columns.FirstOrDefault(x => x.iColumnValueId == col.iColumnValueId);
                    if (check != null)
                    {
                        // The posted text becomes both the full and the short value, and the
                        // stored item's other fields are kept.
                        check.mColumnValue = check.ColumnValueShort = col.mColumnValue;
                        check.nOrder = order;
                        check.CreateOrUpdate();
                    }
                    else
                    {
                        // A new value is attached to this field's iColumnId and takes its short
                        // text from the full text before it is saved.
                        col.liColumnId = iColumnId;
                        col.ColumnValueShort = col.mColumnValue;
                        col.nOrder = order;
                        col.CreateOrUpdate();
                    }
                    order++;

                    // Edits the caller's list in place. Removing a null check does nothing, so
                    // after the loop columns holds only stored values absent from the post.
                    columns.Remove(check);
                }

                foreach (var column in columns)
                {
                    // Each leftover row is deleted using its own liColumnId and iColumnValueId.
                    tColumnValue.Delete(column.liColumnId, column.iColumnValueId);
                }
            }
            catch (Exception)
            {
                ColumnValues = new List<NewFieldColumnValues>();
                throw;
            }
        }

        public static bool CanBeEdited(int columnId, string sectionsIds)
        {
            // Returns true only when no section outside sectionsIds uses the column, either
            // through its ticket type's TicketTypeColumn row or through a NewTicketFormColumn row.
            // Dapper expands the id list into the in clause, and an unparsable sectionsIds string
            // becomes an empty list in GetIntListFromString.
            using (var scope = ConnectionScope.Get())
                return !scope.Connection.Query($@"
select TS.iHdSectionId as SectionId, TTC.TicketTypeId from TicketTypeColumn TTC 
join tHdSection TS on  TTC.TicketTypeId = TS.TicketTypeId
where TTC.ColumnId = @columnId and iHdSectionId not in @sectionsIds
union 
select SectionId, TS.TicketTypeId as TicketTypeId from NewTicketFormColumn NTFC 
join tHdSection TS on  NTFC.SectionId = TS.iHdSectionId
where ColumnId = @columnId and SectionId not in @sectionsIds", new { columnId, sectionsIds = StringExtensions.GetIntListFromString(sectionsIds) }, scope.Transaction).Any();
        }
    }

    public class NewFieldColumnValues : EditColumnValueModel
    {
        public NewFieldColumnValues()
        {
        }

        public static IEnumerable<NewFieldColumnValues> GetColumnValuesById(int id)
        {
            // Dapper's Query buffers by default, so all rows are read before the scope is
            // disposed. Rows come back in nOrder, the order CreateOrUpdateColumnValues writes.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<NewFieldColumnValues>(
                        "select * from tColumnValue where liColumnId = @id order by nOrder",
                        new { id }, scope.Transaction);
        }

        public override bool Equals(object obj)
        {
            // Equal only to another NewFieldColumnValues with the same iColumnValueId and
            // liColumnId, the same two ids GetHashCode combines.
            if (obj == null || !(obj is NewFieldColumnValues))
                return false;

            var a = obj as NewFieldColumnValues;

            return iColumnValueId.Equals(a.iColumnValueId) && liColumnId.Equals(a.liColumnId);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Example: liColumnId 2 and iColumnValueId 5 give (91 + 2) * 7 + 5 = 656, since an
                // int's hash is its own value. unchecked lets large ids wrap instead of throwing.
                return (13 * 7 + liColumnId.GetHashCode()) * 7 + iColumnValueId.GetHashCode();
            }
        }
    }
}

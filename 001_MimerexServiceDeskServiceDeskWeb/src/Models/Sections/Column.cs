/*
 * Describes a column for section editing: its id, title, order, table and column names, and a
 * ColumnType. Variable builds the placeholder token for the column. SpecificColumnType picks out
 * four tHdTicket columns by table and column name. A Column can be built empty, copied from
 * another Column, or made from a NewFieldEditModel as a form-only column.
 */
using System.Collections.Generic;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tblDict;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections
{
    public class Column
    {
        public int ColumnId { get; set; }
        public string Title { get; set; }
        public int Order { get; set; }
        public string ColumnName { get; set; }
        public string TableName { get; set; }
        public bool IsNameShown { get; set; }
        public bool Required { get; set; }

        public string Variable
        {
            get
            {
                // Only tHdTicketCust columns carry the table name. Example: tHdTicketCust.Color
                // gives [$tHdTicketCust.Color$], while tHdTicket.sHdTicket gives [$sHdTicket$].
                if ("tHdTicketCust".Equals(TableName))
                    return "[$" + TableName + "." + ColumnName + "$]";
                else
                    return "[$" + ColumnName + "$]";
            }
        }

        public ColumnType Type { get; set; }

        public SpecificColumnType SpecificColumnType
        {
            get
            {
                // Matches the exact, case-sensitive "Table.Column" text. Any other pair, including
                // one with a null TableName, is Common.
                switch (TableName + "." + ColumnName)
                {

                    case "tHdTicket.Objects":
                        return SpecificColumnType.Objects;
                    case "tHdTicket.RequestedForPersonId":
                        return SpecificColumnType.RequestedFor;
                    case "tHdTicket.sHdTicket":
                        return SpecificColumnType.RequestName;
                    case "tHdTicket.liHdTicketSlaId":
                        return SpecificColumnType.SLA;
                    default:
                        return SpecificColumnType.Common;
                }
            }
        }

        public List<SuggestDictModel> ObjectClassesSuggests { get; set; } = new List<SuggestDictModel>();

        public Column()
        {
        }

        /// <summary>
        /// Copies only ColumnId, Title, Order and Type. The names, flags and ObjectClassesSuggests
        /// keep their defaults, so the copy's Variable and SpecificColumnType are computed from
        /// null names.
        /// </summary>
        public Column(Column other)
        {
            ColumnId = other.ColumnId;
            Title = other.Title;
            Order = other.Order;
            Type = other.Type;
        }

        public static Column GetColumnFromNewField(NewFieldEditModel model)
        {
            // NewFieldEditModel.sTable is fixed to tHdTicketCust, so the Variable of the resulting
            // column includes the table prefix.
            return new Column
            {
                ColumnId = model.iColumnId,
                ColumnName = model.sColumn,
                TableName = model.sTable,
                Title = model.sTitle,
                Type = ColumnType.OnlyFormColumn
            };
        }

        public override string ToString()
        {
            return Title;
        }

        public string ToStringAddition()
        {
            string result = "";
            // Only System and Mandatory add a localized suffix in parentheses; every other type
            // gives an empty string.
            switch (Type)
            {
                case ColumnType.System:
                    result = " (" + Resources.Localization.SystemColumn + ")";
                    break;
                case ColumnType.Mandatory:
                    result = " (" + Resources.Localization.MandatoryColumn + ")";
                    break;
            }

            return result;


        }
    }
}

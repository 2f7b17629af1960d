/*
 * Describes one grid column's fixed metadata: the database column or SQL expression behind it, its
 * caption, SQL type, display flags and cell view. The SQL type drives both the default cell view
 * path and the DbType. The escaped column name feeds ExpressionOrColumn and the default OrderBy.
 * One constructor builds displayed columns and the other builds hidden data-only columns, and Save
 * writes a hidden entry for a profile.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System;
using System.Data;
using System.Xml;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid
{
    public class ColumnDefinition
    {
        /// <summary>
        /// These are bit flags combined with OR. The four alignment values share the nibble covered
        /// by gccfAlignMask, so Flags &amp; gccfAlignMask isolates the alignment; for example, 0x11
        /// &amp; 0xF0 gives gccfAlignDefault.
        /// </summary>
        [Flags]
        public enum EGridListHeaderDataFlag
        {
            gccfSortable = 0x00000001,
            gccfSortDesc = 0x00000002,
            gccfNoFilter = 0x00000004,
            gccfAlignDefault = 0x00000010,
            gccfAlignLeft = 0x00000020,
            gccfAlignCenter = 0x00000040,
            gccfAlignRight = 0x00000080,
            gccfAlignMask = 0x000000F0,
            gccfWrapText = 0x00000100,
            gccfAutoWidth = 0x00000400,
            gccfPermanentCheckbox = 0x00000800,
            gccfAllowFilterVariables = 0x00001000,
            gccfDontDisplayInCompactMode = 0x00002000,
            gccfName = 0x00004000,
            gccfHoursAndMinutesFormat = 0x00008000,
            gccfAlwaysFetch = 0x00010000,
            gccfEditValue = 0x00020000,
        }

        public string Caption { get; set; }
        public string Expression { get; set; }
        public string CustomClass { get; set; }
        public string DisplayDbColumn { get; set; }
        public SqlDbType Type { get; set; }
        public bool Display { get; set; }
        public string ViewName { get; set; }
        public EGridListHeaderDataFlag Flags { get; set; }
        public bool Slow { get; set; }

        public bool OrderNullLast { get; set; }

        /// <summary>
        /// The cell view path is derived from Type, and types not listed, such as NText or
        /// DateTime2, map to EmptyCell.
        /// </summary>
        public string DefaultViewName
        {
            get { 
                switch (Type)
                {
                    case SqlDbType.DateTime:
                        return "Grid/Cells/DateTimeCell";
                    case SqlDbType.Date:
                        return "Grid/Cells/DateCell";
                    case SqlDbType.Int:
                    case SqlDbType.BigInt:
                    case SqlDbType.TinyInt:
                        return "Grid/Cells/IntegerCell";
                    case SqlDbType.Float:
                        return "Grid/Cells/FloatCell";
                    case SqlDbType.NVarChar:
                        return "Grid/Cells/StringCell";
                    case SqlDbType.Bit:
                        return "Grid/Cells/BoolCell";
                    default:
                        return "Grid/Cells/EmptyCell";
                }
            }
        }

        /// <summary>
        /// Builds a displayed column with Display set to true, and the default flags are sortable
        /// with default alignment, 0x11.
        /// </summary>
        public ColumnDefinition(int index, string caption, string dbColumn, SqlDbType type, string expression = null, string viewName = null, 
            EGridListHeaderDataFlag flags = EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignDefault, bool slow = false, 
            bool orderNullLast=false, string customClass = null)
        {
            Index = index;
            Caption = caption;
            DisplayDbColumn = dbColumn;
            Type = type;
            Display = true;
            Expression = expression;
            ViewName = viewName;
            Flags = flags;
            Slow = slow;
            OrderNullLast = orderNullLast;
            CustomClass = customClass;
        }

        /// <summary>
        /// Builds a hidden column used only for its data: Caption, ViewName and CustomClass stay
        /// null, Flags stays 0 so no sort or alignment flag is set, and Type keeps its default
        /// value.
        /// </summary>
        public ColumnDefinition(int index, string dbColumn, string expression = null, bool slow = false, bool orderNullLast = false)
        {
            Index = index;
            DisplayDbColumn = dbColumn;
            Display = false;
            Expression = expression;
            Slow = slow;
            OrderNullLast = orderNullLast;
        }

        /// <summary>
        /// The expression wins when it is non-empty, and otherwise the escaped column name is used,
        /// so a null or an empty Expression both fall back.
        /// </summary>
        public string ExpressionOrColumn => string.IsNullOrEmpty(Expression) ? EscapedDisplayDbColumn : Expression;

        public string EscapedDisplayDbColumn => SelectCallbackResponse.EscapeColumnName(DisplayDbColumn);

        /// <summary>
        /// Appends a suffix to the column name; for example, DisplayDbColumn "Status" gives
        /// "StatusParam".
        /// </summary>
        public string ParamName => DisplayDbColumn + "Param";

        public int Index { get; set; }
        /// <summary>
        /// Neither constructor sets Id, and Column.SaveState writes it as the Id attribute.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Writes a minimal Column element that holds only ColumnId and is marked not visible with
        /// zero width, whereas Column.SaveState writes Visible 1 with the full state.
        /// </summary>
        public XmlElement Save(XmlDocument doc)
        {
            XmlElement pColumn = doc.CreateElement("Column");
            pColumn.Attributes.Append(WebGrid.CreateAttribute(doc, "ColumnId", Index.ToString()));
            pColumn.Attributes.Append(WebGrid.CreateAttribute(doc, "Visible", "0"));
            pColumn.Attributes.Append(WebGrid.CreateAttribute(doc, "Width", "0"));
            return pColumn;
        }

        /// <summary>
        /// Text types map to String, and BigInt, TinyInt and any other unlisted type also fall back
        /// to String, while DateTime and DateTime2 both map to DateTime.
        /// </summary>
        public System.Data.DbType DbType
        {
            get
            {
                switch (Type)
                {
                    case SqlDbType.NText:
                    case SqlDbType.NVarChar:
                    case SqlDbType.Text:
                    case SqlDbType.VarChar:
                        return System.Data.DbType.String;
                    case SqlDbType.Int:
                        return System.Data.DbType.Int32;
                    case SqlDbType.Float:
                        return System.Data.DbType.Double;
                    case SqlDbType.DateTime:
                    case SqlDbType.DateTime2:
                        return System.Data.DbType.DateTime;
                    case SqlDbType.Date:
                        return System.Data.DbType.Date;
                    case SqlDbType.Bit:
                        return System.Data.DbType.Boolean;
                    default:
                        return System.Data.DbType.String;
                }
            }
        }

        /// <summary>
        /// Null means no explicit sort text: the getter then returns the escaped column name, not
        /// Expression, and assigning null restores that default.
        /// </summary>
        private string _orderBy;
        public string OrderBy { 
            get { 
                if (_orderBy == null)
                    return EscapedDisplayDbColumn;
                else 
                    return _orderBy; 
            } 
            set { _orderBy = value; } 
        }
    }
}

/*
 * Holds one grid column's per-user view state on top of a shared ColumnDefinition: filter text,
 * values filter, sort direction and order, and width. That state comes from defaults, from a
 * client callback field, or from a saved XML profile node. SaveState writes it back as a Column
 * element that the XML constructor can read again. ColumnSortComparer orders columns by their sort
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid
{
    public class Column
    {
        public ColumnDefinition Definition { get; set; }
        public string Filter { get; set; }
        public Sort Sort { get; set; }
        public int Width { get; set; }

        public int ValuesFilter { get; set; }

        /// <summary>
        /// An order of -1 together with SortDirection.None marks an unsorted column, and the width
        /// starts at 100.
        /// </summary>
        public Column(ColumnDefinition definition, SortDirection direction = SortDirection.None, int order = -1)
        {
            Definition = definition;
            Filter = null;
            ValuesFilter = 0;
            Sort = new Sort { Direction = direction, Order = order };
            Width = 100;
        }

        public Column(ColumnDefinition definition, Callbacks.CallbackModel.Field field)
        {
            Definition = definition;
            Filter = field.filter;
            Width = field.width;
            ValuesFilter = field.valuesFilter;
            Sort = new Sort { Order = field.sortOrder, Direction = field.sort };
        }

        /// <summary>
        /// Missing attributes fall back to the same defaults as the first constructor, except that
        /// an unsorted column keeps Sort.Order at 0 rather than -1.
        /// </summary>
        public Column(ColumnDefinition definition, XmlNode profileNode)
        {
            Definition = definition;
            Sort = new Sort();
            Width = WebGrid.GetIntAttribute(profileNode, "Width", 100);
            int nSortOrder = WebGrid.GetIntAttribute(profileNode, "SortOrder", -1);
            if (nSortOrder == -1)
                Sort.Direction = SortDirection.None;
            else
            {
                // A sorted column with no SortAsc attribute is read as descending.
                bool bAsc = WebGrid.GetBoolAttribute(profileNode, "SortAsc", false);
                Sort.Order = nSortOrder;
                Sort.Direction = bAsc ? SortDirection.Ascending : SortDirection.Descending;
            }
            Filter = WebGrid.GetStringAttribute(profileNode, "Filter", null);
            ValuesFilter = WebGrid.GetIntAttribute(profileNode, "ValuesFilter", 0);
        }

        public XmlElement SaveState(XmlDocument doc)
        {
            XmlElement pColumn = doc.CreateElement("Column");
            pColumn.Attributes.Append(WebGrid.CreateAttribute(doc, "Id", Definition.Id));
            pColumn.Attributes.Append(WebGrid.CreateAttribute(doc, "ColumnId", Definition.Index.ToString()));
            pColumn.Attributes.Append(WebGrid.CreateAttribute(doc, "Visible", "1"));
            pColumn.Attributes.Append(WebGrid.CreateAttribute(doc, "Width", Width.ToString()));

            // Filter, sort and ValuesFilter are written only when set, so reading the element back
            // through the XML constructor yields the same defaults for them.
            if (!string.IsNullOrEmpty(Filter))
                pColumn.Attributes.Append(WebGrid.CreateAttribute(doc, "Filter", Filter.ToString()));

            if (Sort.Direction != SortDirection.None)
            {
                pColumn.Attributes.Append(WebGrid.CreateAttribute(doc, "SortOrder", Sort.Order.ToString()));
                pColumn.Attributes.Append(WebGrid.CreateAttribute(doc, "SortAsc", Sort.Direction == SortDirection.Ascending ? "1" : "0"));
            }
            if (ValuesFilter != 0)
            {
                pColumn.Attributes.Append(WebGrid.CreateAttribute(doc, "ValuesFilter", ValuesFilter.ToString()));
            }
            // Slow columns also carry their caption and the flag, which bool.ToString writes as
            // "True".
            if (Definition.Slow)
            {
                pColumn.Attributes.Append(WebGrid.CreateAttribute(doc, "Caption", Definition.Caption));
                pColumn.Attributes.Append(WebGrid.CreateAttribute(doc, "Slow", Definition.Slow.ToString()));
            }
            return pColumn;
        }
    }


    public class ColumnSortComparer : IComparer<Column>
    {
        public int Compare(Column x, Column y)
        {
            // Subtraction gives ascending sort order: orders 1 and 3 give -2, so order 1 comes
            // first, and a column built with the default order -1 sorts before both.
            return x.Sort.Order - y.Sort.Order;
        }
    }
}

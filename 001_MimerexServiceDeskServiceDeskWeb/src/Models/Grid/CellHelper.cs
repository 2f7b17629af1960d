/*
 * Writes the HTML for one grid cell into a shared StringWriter: a td element, then an inner div,
 * then the cell content. RenderCell drives this. It builds the td and div classes, the alignment
 * style and extra attributes from the column definition's flags and view name. It then renders a
 * partial view: the column's own view with the whole row as model, or a default view with just the
 * cell value as model. Resolved views are looked up through the MVC view engines and can be kept
 * in a dictionary the caller supplies, so one dictionary can serve many cells.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid
{
    public class CellHelper
    {
        /// <summary>
        /// All markup, rendered partial views and caught exception messages go to this one writer,
        /// so output follows the order in which RenderCell is called.
        /// </summary>
        private readonly StringWriter writer;
        private readonly WebGrid grid;
        private readonly ControllerContext context;
        /// <summary>
        /// Filled by GetViewByName and keyed by view name; may be null, in which case each lookup
        /// goes to the view engines again.
        /// </summary>
        private readonly Dictionary<string, IView> viewCache;
        /// <summary>
        /// Column views whose content div gets the cell-string-custom class; the match is an exact
        /// string compare, so StringCell is listed both as a full path and as the short name.
        /// </summary>
        private static readonly HashSet<string> CustomStringsCells = new HashSet<string>{
            "~/Views/Shared/Grid/Cells/StringCell.cshtml",
            "Grid/Cells/StringCell",
            "~/Views/Shared/Grid/Cells/SectionCell.cshtml",
            "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml"
        };

        public CellHelper(StringWriter writer, WebGrid grid, ControllerContext context,Dictionary<string, IView> viewCache)
        {
            this.writer = writer;
            this.grid = grid;
            this.context = context;
            this.viewCache = viewCache;
        }

        /// <summary>
        /// Output has the form &lt;td class="data selectBoxCell"&gt;&lt;div
        /// ...&gt;content&lt;/div&gt;&lt;/td&gt;, where the extra td class may be empty.
        /// </summary>
        public void RenderCell(Column col, IDictionary<string, object> rowDict)
        {
            writer.Write("<td class=\"data" + GetTdClasses(col) + "\">");
            RenderCellContentDiv(col, rowDict);
            writer.Write("</td>");
        }

        private void RenderCellContentDiv(Column col, IDictionary<string, object> rowDict)
        {
            writer.Write("<div " + CellClasses(col, rowDict) + " " + CellStyle(col) + AdditionalParams(col) + ">");
            RenderCellHtml(col, rowDict);
            writer.Write("</div>");
        }

        /// <summary>
        /// Only one class is returned, chosen by precedence: a permanent checkbox column wins over
        /// an editable one, and either wins over CustomClass.
        /// </summary>
        private static string GetTdClasses(Column col)
        {
            if (col.Definition.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox))
            {
                return " selectBoxCell";
            }
            if (col.Definition.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfEditValue))
            {
                return " cell-editable";

            }
            if (!String.IsNullOrEmpty(col.Definition.CustomClass))
            {
                return " " + col.Definition.CustomClass;
            }

            return String.Empty;
        }

        /// <summary>
        /// Adds a dir="ltr" attribute only for FabricIconStringCell columns; the leading space
        /// keeps it apart from the style attribute written before it.
        /// </summary>
        private static string AdditionalParams(Column col)
        {
            if (col.Definition.ViewName == "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml")
            {
                return " dir=\"ltr\"";
            }

            return String.Empty;
        }

        private static string ContentWrap(Column col)
        {
            if (!col.Definition.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfWrapText))
            {
                return "";
            }
            else
            {
                return " cell-wrap";
            }
        }

        private static string CellStyle(Column col)
        {
            return "style=\"" + CellAlign(col) + "\"";
        }

        /// <summary>
        /// For example, a wrapping StringCell column gives class="cell-content cell-wrap
        /// cell-string-custom".
        /// </summary>
        private string CellClasses(Column col, IDictionary<string, object> rowData)
        {
            return "class=\"cell-content" + ContentWrap(col) + CellAdditionalClasess(col, rowData) + "\"";
        }

        /// <summary>
        /// Maps the column's view name to at most one extra class for the content div; unknown
        /// views add nothing.
        /// </summary>
        private string  CellAdditionalClasess(Column col, IDictionary<string, object> rowData)
        {
            if (CustomStringsCells.Contains(col.Definition.ViewName))
            {
                return " cell-string-custom";
            }
            else if (col.Definition.ViewName == "~/Views/Shared/Grid/Cells/RelationsCell.cshtml")
            {
                return " relation-browsing-cell";
            }
            else if (col.Definition.ViewName == "~/Views/Shared/Grid/Cells/PortraitCell.cshtml")
            {
                return " portrait-grid-cell";
            }
            else if (col.Definition.ViewName == "~/Views/Shared/Grid/Cells/CheckboxCell.cshtml")
            {
                return " CheckBoxCellDiv";
            }
            else if (col.Definition.ViewName == "~/Views/Shared/Grid/Cells/NodePropertyValue.cshtml")
            {
                return " cell-node-property-value";
            }
            else if (col.Definition.ViewName == "~/Views/Shared/Grid/Cells/CustomHtmlCell.cshtml")
            {
                // For CustomHtmlCell the class comes from the AddClass entry of the grid's
                // per-cell parameters. RenderView asks for the same parameters again when it
                // renders this cell.
                var data = grid.CustomViewParameters(col.Definition.DisplayDbColumn, rowData, this.context);
                if (data != null)
                {
                    return string.Format(" {0}", data["AddClass"]);
                }
                return string.Empty;
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Center takes precedence over right when both flags are set, and left is the fallback;
        /// the result is " text-align: center;", with a leading space, inside the style attribute.
        /// </summary>
        public static string CellAlign(Column col)
        {
            string align = "left";

            if (col.Definition.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter))
            {
                align = "center";
            }
            else if (col.Definition.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight))
            {
                align = "right";
            }

            return " text-align: " + align + ";";
        }

        /// <summary>
        /// Columns that are neither displayed nor flagged AlwaysFetch render nothing, which leaves
        /// the div empty but keeps the td so the row's column count stays the same.
        /// </summary>
        public void RenderCellHtml(Column col, IDictionary<string, object> rowDict)
        {
            if (col.Definition.Display || col.Definition.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfAlwaysFetch))
            {
                if(!String.IsNullOrEmpty(col.Definition.ViewName))
                {
                    RenderView(col, rowDict);
                }
                else
                {
                    RenderDefaultView(col, rowDict);
                }
            }
        }

        /// <summary>
        /// Renders the column's DefaultViewName with the single cell value as the view model,
        /// unlike RenderView, which passes the whole row.
        /// </summary>
        private void RenderDefaultView(Column col, IDictionary<string, object> rowData)
        {
            if (context == null)
            {
                return;
            }

            string viewName = col.Definition.DefaultViewName;

            // A null cell value switches to the EmptyCell view, so default views never get a null
            // model.
            if (rowData[col.Definition.DisplayDbColumn] == null)
            {
                viewName = "Grid/Cells/EmptyCell";
            }

            ViewDataDictionary viewData = null;

            try
            {
                var view = GetViewByName(viewName);
                if (view == null)
                {
                    return;
                }
         
                // Besides the model, the view reads the column name and flags from these two
                // view-data entries.
                viewData = new ViewDataDictionary(rowData[col.Definition.DisplayDbColumn]);
                viewData["_ColumnName"] = col.Definition.DisplayDbColumn;
                viewData["_Flags"] = col.Definition.Flags;
                var tempData = new TempDataDictionary();
                var viewContext = new ViewContext(context, view, viewData, tempData, writer);
                view.Render(viewContext, writer);
            }
            catch (Exception e)
            {
                // Any failure while finding or rendering the view is written as its message text
                // into the cell instead of stopping the rest of the grid.
                writer.Write(e.Message);
            }
        }

        /// <summary>
        /// Renders the column's own view with the whole row dictionary as model, so the view can
        /// read other columns of the same row.
        /// </summary>
        private void RenderView(Column col, IDictionary<string, object> rowData)
        {
            if (context == null || String.IsNullOrEmpty(col.Definition.ViewName))
            {
                return;
            }

            try
            {
                var view = GetViewByName(col.Definition.ViewName);
                if (view == null)
                {
                    return;
                }

                var viewData = new ViewDataDictionary<IDictionary<string, object>>(rowData);
                viewData["_ColumnName"] = col.Definition.DisplayDbColumn;
                viewData["_Flags"] = col.Definition.Flags;

                // The grid's per-cell parameters are merged into the view data. Their keys must
                // differ from _ColumnName and _Flags, because Add throws on a duplicate key and
                // the catch would write that message into the cell.
                var customViewsParameters = grid.CustomViewParameters(col.Definition.DisplayDbColumn, rowData, this.context);
                if (customViewsParameters != null)
                {
                    foreach (var keyValuePair in customViewsParameters)
                    {
                        viewData.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                }

                var tempData = new TempDataDictionary();
                var viewContext = new ViewContext(context, view, viewData, tempData, writer);
                view.Render(viewContext, writer);
            }
            catch (Exception e)
            {
                writer.Write(e.Message);
            }
        }

        /// <summary>
        /// A view the engines cannot find gives a null View, and that null is also cached, so later
        /// cells with that name return null at once and render nothing.
        /// </summary>
        private IView GetViewByName(string viewName)
        {
            IView view;

            if (viewCache == null || !viewCache.TryGetValue(viewName, out view))
            {
                ViewEngineResult result = ViewEngines.Engines.FindPartialView(context, viewName);
                view = result.View;
                viewCache?.Add(viewName, view);
            }

            return view;
        }
    }

}

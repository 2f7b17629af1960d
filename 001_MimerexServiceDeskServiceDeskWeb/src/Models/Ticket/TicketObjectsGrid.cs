/*
 * Lists the objects (nodes) linked to one ticket in a web grid, and shapes each cell's view data.
 * The column declarations and the nested select response's SQL have to agree: every declared
 * database column, data column and prefixed property column is one the query returns. The health
 * column, the HealthId data column and the health joins in the query all depend on the same
 * configuration-management activation flag. The first page is loaded synchronously through
 * InitialSelect, while later "select" callbacks build a fresh response and run it asynchronously.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket
{
    public class TicketObjectsGrid : WebGrid
    {
        /// <summary>
        /// Passed to the base constructor by the ticket-id constructor.
        /// </summary>
        public const string PROFILE_NAME = "WebApp\\TicketObjectsGrid";
        /// <summary>
        /// Marks node property columns, and is passed to both AddNodesProperties and
        /// AddNodePropertiesToQuery so the declared names match the query. CustomViewParameters
        /// reads the text after it as a Kind id, so a column named "K_12" is looked up as Kind 12.
        /// </summary>
        private const string COLUMN_PREFIX = "K_";

        /// <summary>
        /// Except CheckBoxSelect, each name equals a column alias in the select query (Class,
        /// NodeName, NodePath, RequiredPropertyAlertText, HealthTooltip, NodeId).
        /// </summary>
        public enum ColumnIds
        {
            CheckBoxSelect,
            Class,
            NodeName,
            NodePath,
            RequiredPropertyAlertText,
            HealthTooltip,
            NodeId,
        }

        public int TicketId { get; set; }

        public TicketObjectsGrid(int ticketId) : base(PROFILE_NAME)
        {
            // The flags are set before DeclareColumns, and TicketId is later bound as @ticketId by
            // the select response.
            TicketId = ticketId;
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
        }

        /// <summary>
        /// Leaves TicketId at 0 and does not call DeclareColumns.
        /// </summary>
        public TicketObjectsGrid(string profileName) : base(profileName) { }

        /// <summary>
        /// int.Parse throws if the "ticketId" key is missing or its value is not a whole number.
        /// </summary>
        public TicketObjectsGrid(Dictionary<string, string> additionalData) : this(int.Parse(additionalData["ticketId"])) { }

        public override void LoadDefaultState()
        {
            var stateData = LoadDefaultStateFromDefaultProfile();
            // Falls back to the localized default state string when the profile yields null.
            stateData ??= Localization.TicketObjects_StateString;
            LoadState(GetStateString(stateData));
        }

        public override async Task<Models.Grid.Callbacks.CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            Models.Grid.Callbacks.CallbackResponse resp = null;

            if (model == null) return null;

            // Only "select" is handled, so any other callback name returns null.
            if (model.callback == "select")
            {
                resp = new TicketObjectsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new TicketObjectsSelectResponse(this, ctx);
            resp.Execute();
            // Set after the query runs, under the same "ticketId" key that the dictionary
            // constructor reads.
            resp.AdditionalParameters["ticketId"] = TicketId.ToString();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new TicketObjectsSelectResponse(model, this, ctx);
        }

        public override void DeclareColumns()
        {
            // Permanent checkbox column with no filter, centered.
            AddCheckboxColumn<ColumnIds>(ColumnIds.CheckBoxSelect,
                ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter |
                ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox |
                ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter);

            AddDbColumn<ColumnIds>(Localization.Kind,
                ColumnIds.Class,
                SqlDbType.NVarChar,
                "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft |
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
            );

            AddDbColumn<ColumnIds>(Localization.NodeName,
                ColumnIds.NodeName,
                SqlDbType.NVarChar,
                "~/Views/Shared/Grid/Cells/LinkCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft |
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
            );

            // No cell view is given for NodePath and NodeId.
            AddDbColumn<ColumnIds>(Localization.NodePath2,
                ColumnIds.NodePath,
                SqlDbType.NVarChar,
                null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft |
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
            );

            AddDbColumn<ColumnIds>(Localization.Warning,
                ColumnIds.RequiredPropertyAlertText,
                SqlDbType.NVarChar,
                "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft |
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
            );

            AddDbColumn<ColumnIds>(Localization.NodeId,
                ColumnIds.NodeId,
                SqlDbType.Int,
                null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft |
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
            );

            // Declared only under the same flag that adds HealthTooltip to the query, so the
            // column always has a source field.
            if (ActivationHelper.IsConfigurationManagementActivated)
            {
                AddDbColumn<ColumnIds>(Localization.ObjectHealth,
                ColumnIds.HealthTooltip,
                SqlDbType.NVarChar,
                "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft |
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
            );
            }

            // Extra row fields that cells need but do not show as their own columns: NodeId for
            // the object link, lintIconId for the class icon and HealthId for the health icon.
            AddDataColumn("id");
            AddDataColumn("NodeId", false);
            AddDataColumn("lintIconId", false);
            if (ActivationHelper.IsConfigurationManagementActivated)
            {
                AddDataColumn("HealthId", false);
            }
            // Adds the node property columns under the "K_" prefix. The select response adds the
            // matching fields with AddNodePropertiesToQuery.
            AddNodesProperties(COLUMN_PREFIX, false, null);
        }

        public override string DefaultSortExpression()
        {
            return "NodeName DESC";
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // The UrlHelper is built from the current request so that link and icon URLs resolve
            // against it.
            var url = new System.Web.Mvc.UrlHelper(ctx.RequestContext);

            switch (dbColumn)
            {
                // Links the node name to the Object controller's Index action, using the row's
                // NodeId. The (int) cast throws if NodeId is null.
                case "NodeName":
                    return new Dictionary<string, object>
                    {
                        { "text", (string)rowData["NodeName"] },
                        { "url", url.DefaultAction("Index", "Object", new { id = (int)rowData["NodeId"] }) }
                    };
                case "Class":
                    var ret1 = new Dictionary<string, object>();
                    ret1.Add("text", rowData["Class"]);
                    // The icon URL is added only when the class is present. lintIconId is cast to
                    // int?, so a null icon id is still passed through.
                    if (rowData["Class"] != null)
                    {
                        ret1.Add("iconPath", url.DefaultAction("Icon", "Object", new { Id = (int?)rowData["lintIconId"], sizeName = CacheParams.ObjectIcons.Value }));
                    }
                    ret1.Add("isGrayedOut", false);
                    return ret1;
            }

            // Because of StartsWith, IndexOf returns 0 and the substring is everything after "K_".
            // For example, "K_12" parses to 12. int.Parse throws on a non-numeric suffix. Only
            // Kinds whose data type is DateTime get this value/format dictionary, and any other
            // prefixed column falls through.
            if (dbColumn.StartsWith(COLUMN_PREFIX) && Kind.GetById(int.Parse(dbColumn.Substring(dbColumn.IndexOf(COLUMN_PREFIX) + COLUMN_PREFIX.Length))).KindDataTypeId == (int)Kind.EKindDataType.kdtDateTime)
            {
                return new Dictionary<string, object>
                {
                    { "value", rowData[dbColumn] },
                    { "formatWithoutTime", null }
                };
            }

            // The query fills this text only when the node's alert flag and IsActive are both 1,
            // and leaves it NULL otherwise. The list always holds one tuple: a red "Important"
            // icon with the warning text, or a tuple of nulls.
            if (dbColumn == "RequiredPropertyAlertText")
            {
                var result = new Dictionary<string, object>();
                var resultIcons = new List<Tuple<string, string, string>>();
                string text = (string)rowData["RequiredPropertyAlertText"];
                if (!string.IsNullOrEmpty(text))
                {
                    resultIcons.Add(new Tuple<string, string, string>("Important", "fabric-icon__red", Localization.RequiredPropertyAlertWarning));
                }
                else
                {
                    resultIcons.Add(new Tuple<string, string, string>(null, null, null));
                }

                result.Add("showText", true);
                result.Add("icons", resultIcons);

                return result;
            }
            
            // Only reachable when the health column was declared. Both the text and HealthId must
            // be present, because the left joins leave them null for nodes with no health row.
            // ObjectHealthViewModel supplies the icon class and tooltip.
            if (dbColumn == "HealthTooltip")
            {
                var result = new Dictionary<string, object>();
                var resultIcons = new List<Tuple<string, string, string>>();
                string text = (string)rowData["HealthTooltip"];
                int? healthId = (int?)rowData["HealthId"];

                if (!string.IsNullOrEmpty(text) && healthId != null)
                {
                    var health = new ObjectHealthViewModel(healthId.Value, text);
                    resultIcons.Add(new Tuple<string, string, string>(health.IconClass, "", health.Tooltip));
                }
                else
                {
                    resultIcons.Add(new Tuple<string, string, string>(null, null, null));
                }

                result.Add("showText", true);
                result.Add("icons", resultIcons);

                return result;
            }

            // NodePath, NodeId and non-DateTime property columns use the base rendering.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        // -------- Callbacks --------
        public class TicketObjectsSelectResponse : SelectCallbackResponse
        {
            public TicketObjectsSelectResponse(TicketObjectsGrid grid, ControllerContext ctx)
                : base(grid, ctx) { }

            public TicketObjectsSelectResponse(CallbackModel model, TicketObjectsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // Reads TicketNode rows for the ticket that have no Removed value, with the
                // localized class name and alert text for the current locale. The health fields
                // come from left joins, so nodes without health data still appear, with null
                // HealthId and HealthTooltip.
                _query = @"select tn.id, tn.NodeId, cl.LocalizedText as Class, n.txtName as NodeName, n.txtPath as NodePath, n.lintIconId,
                        CASE 
	                        WHEN n.RequiredPropertyAlert = 1 AND n.IsActive = 1 THEN 
	                        (SELECT String FROM StringLoc WHERE StringId = 100 AND LocaleId = @localeId)
                        END as RequiredPropertyAlertText
                        " + (ActivationHelper.IsConfigurationManagementActivated
                            ? @",
						    vnh.NodeHealthStatusId HealthId,
						    nhsl.Description HealthTooltip"
                            : "") + @"
                        from TicketNode tn
                        join tblNode n on n.intNodeId = tn.NodeId
                        join vClassLoc cl on cl.lintClassId = n.lintClassId and ClassLocaleId = @localeId
                        " + (ActivationHelper.IsConfigurationManagementActivated
                            ? @"
						    left join vNodeHealth vnh on vnh.NodeId = tn.NodeId
						    left join NodeHealthStatusLoc nhsl on nhsl.NodeHealthStatusId = vnh.NodeHealthStatusId and nhsl.LocaleId = @localeId"
                            : "") + @"
                        where Removed is null and TicketId = @ticketId";
                // Bound by name to @ticketId and @localeId in the query text above.
                _whereParameters.Add("ticketId", ((TicketObjectsGrid)_grid).TicketId);
                _whereParameters.Add("localeId", PersonPrincipal.CurrentPerson.LocaleId());

                // Must use the same prefix as DeclareColumns so that the property fields line up
                // with the declared columns.
                AddNodePropertiesToQuery(COLUMN_PREFIX, false);
            }
        }
    }
}

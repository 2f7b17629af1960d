/*
 * Shows the network scan ranges from tblNetScanRange in an admin grid and flags the ranges whose
 * collector is the server being edited. The id constructor turns on highlighting and click-through
 * and restores saved state. The dictionary constructor rebuilds ServerId from callback data. Both
 * declare the same columns. The nested select response builds the SQL and binds ServerId as @id.
 * CustomViewParameters then turns each row's stored IP integers and ShowIcon bit into display
 * values.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager")]
    public class NetScanGrid : WebGrid
    {
        /// <summary>
        /// Every member except cCheckBoxSelect is also a column alias in FormatQuery, with ShowIcon
        /// written there as a literal, so renaming a member means changing the query too.
        /// </summary>
        public enum ColumnIds
        {
            Icon,
            FromIp,
            ToIp,
            Name,
            Period,
            LastScan,
            ShowIcon,
            cCheckBoxSelect
        }

        public const string PROFILE_NAME = "Admin\\Servers\\NetScanGrid";

        public int ServerId { get; private set; }

        public NetScanGrid(int id) : base(PROFILE_NAME)
        {
            ServerId = id;

            AllowHighlight = true;
            AllowClickToUrl = true;

            DeclareColumns();

            LoadState();
        }

        /// <summary>
        /// A missing or non-numeric ServerId entry falls back to 0, and unlike the id constructor
        /// this one loads no saved state.
        /// </summary>
        public NetScanGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            ServerId = additionalData.ContainsKey("ServerId") && int.TryParse(additionalData["ServerId"], out int serverId) ? serverId : 0;

            DeclareColumns();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            LoadState(WebGrid.GetStateString(Localization.Admin_Servers_NetScan_StateString));
        }

        /// <summary>
        /// ServerId goes out under the same "ServerId" key that the dictionary constructor reads.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            NetScanSelectResponse selectResponse = new(this, ctx);
            selectResponse.AdditionalParameters["ServerId"] = ServerId.ToString();
            selectResponse.Execute();

            return selectResponse;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new NetScanSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the "select" callback is handled; a null model or any other callback name returns
        /// null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse response = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                response = new NetScanSelectResponse(model, this, ctx);
                await response.ExecuteAsync();
            }
            return response;
        }

        /// <summary>
        /// The IP columns replace the stored integer with dotted text. The Icon column's SQL value
        /// is always an empty string, so its content comes only from the ShowIcon flag. All other
        /// columns use the base rendering.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            if (dbColumn == nameof(ColumnIds.FromIp))
            {
                return new Dictionary<string, object>
                {
                    { "value", ConvertIP(rowData[nameof(ColumnIds.FromIp)]) }
                };
            }
            if (dbColumn == nameof(ColumnIds.ToIp))
            {
                return new Dictionary<string, object>
                {
                    { "value", ConvertIP(rowData[nameof(ColumnIds.ToIp)]) }
                };
            }

            UrlHelper urlHelper = new(ctx.RequestContext);

            if (dbColumn == nameof(ColumnIds.Icon))
            {
                Dictionary<string, object> cell = new()
                {
                    { "showText", false }
                };
                List<Tuple<string, string, string>> icons = new();
                // The query's CASE always yields 0 or 1, so this cast never sees a null. When it
                // is false, a tuple of nulls is still added so the cell keeps one entry.
                if ((bool)rowData[nameof(ColumnIds.ShowIcon)])
                    icons.Add(new Tuple<string, string, string>("PC1", "fabric-icon__black", Localization.RangeOfEditedServer));
                else
                    icons.Add(new Tuple<string, string, string>(null, null, null));
                cell.Add("icons", icons);

                return cell;
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Keeps the low 32 bits of the stored number and, on a little-endian host, reverses its
        /// bytes into network order. Example: 3232235777 casts to int -1062731519, whose bytes 01
        /// 01 A8 C0 reverse to C0 A8 01 01, giving 192.168.1.1.
        /// </summary>
        private static string ConvertIP(object ip)
        {
            return new IPAddress(BitConverter.GetBytes((int)long.Parse(ip.ToString())).Reverse().ToArray()).ToString();
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect, EGridListHeaderDataFlag.gccfNoFilter | EGridListHeaderDataFlag.gccfAlignCenter | EGridListHeaderDataFlag.gccfPermanentCheckbox);
            AddDbColumn(Localization.Icon, ColumnIds.Icon, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.FromIp, ColumnIds.FromIp, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/StringCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.ToIp, ColumnIds.ToIp, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/StringCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.CollectorPC, ColumnIds.Name, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Interval, ColumnIds.Period, SqlDbType.Float, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Searched, ColumnIds.LastScan, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight);

            // ShowIcon has to be in the row data because the Icon cell reads it from rowData.
            AddDataColumn(nameof(ColumnIds.ShowIcon), false);
            AddDataColumn("id", true);
        }

        public override string DefaultSortExpression()
        {
            return nameof(ColumnIds.Name) + "," + nameof(ColumnIds.FromIp);
        }

        public class NetScanSelectResponse : SelectCallbackResponse
        {
            public NetScanSelectResponse(NetScanGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public NetScanSelectResponse(CallbackModel model, NetScanGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            /// <summary>
            /// The left join keeps ranges whose collector matches no server hostname. For those
            /// rows S.id is null, the CASE falls to 0 and no icon is shown.
            /// </summary>
            protected override void FormatQuery()
            {
                _query = $@"
select 
	'' as {nameof(ColumnIds.Icon)},
	intRangeId as id,
	intFromIP as {nameof(ColumnIds.FromIp)},
	intToIP as {nameof(ColumnIds.ToIp)},
	txtCollector as {nameof(ColumnIds.Name)},
	nPeriodHours as {nameof(ColumnIds.Period)},
	dteLastScan as {nameof(ColumnIds.LastScan)}, 
	cast (case when S.id = @id  then 1 else 0 end as bit) as ShowIcon
from tblNetScanRange NSR
left join [Server] S on S.Hostname = NSR.txtCollector";

                // When ServerId fell back to 0, a row is flagged only if some server's id is 0.
                _whereParameters.Add("id", ((NetScanGrid)_grid).ServerId, DbType.Int32);
            }
        }
    }
}

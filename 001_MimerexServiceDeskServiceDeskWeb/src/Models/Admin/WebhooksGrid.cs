/*
 * Admin grid listing webhooks, limited by attribute to the Administrator and SettingsManager
 * roles. The constructor declares the columns and then loads the grid state saved under
 * PROFILE_NAME. Select callbacks run the nested WebhooksSelectResponse, whose SQL joins each
 * webhook to its topic and computes a localized Status text. Row styling and the Status cell icons
 * read the Enabled and ErrorMessage data columns, so those columns must stay both declared and
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager")]
    public class WebhooksGrid : WebGrid
    {
        /// <summary>
        /// Key under which this grid's saved state is stored and loaded.
        /// </summary>
        public const string PROFILE_NAME = "Admin\\WebhooksList";

        /// <summary>
        /// Except for CheckBoxSelect, the names match the columns selected in FormatQuery, and
        /// Status is also compared as the string "Status" in CustomViewParameters.
        /// </summary>
        public enum ColumnIds
        {
            Status,
            Name,
            Topic,
            LastInvoked,
            Created,
            Url,
            CheckBoxSelect
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Columns are declared before the saved state is loaded.
        /// </summary>
        public WebhooksGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// additionalData is not used; construction is the same as the parameterless constructor.
        /// </summary>
        public WebhooksGrid(Dictionary<string, string> additionalData) : this()
        {
        }

        /// <summary>
        /// Default state comes from a localized state string.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_Webhooks_StateString));
        }

        /// <summary>
        /// The first load executes the query synchronously; GetSelCallRes, below, returns an
        /// unexecuted response.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            WebhooksSelectResponse resp = new WebhooksSelectResponse(this, ctx);

            resp.Execute();

            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new WebhooksSelectResponse(model, this, ctx);
        }
        /// <summary>
        /// A null model, or any callback other than "select", returns null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null) return null;

            if (model.callback == "select")
            {
                resp = new WebhooksSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// Disabled webhooks get the "grid-ticket-closed" class; enabled ones get an empty string.
        /// Enabled must be present as a bool, or the cast throws.
        /// </summary>
        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            String ret = "";
            if (!(bool)rowData["Enabled"])
            {
                ret += "grid-ticket-closed ";
            }
            return ret;
        }

        /// <summary>
        /// For the Status cell, a non-empty ErrorMessage takes precedence: it shows a red Warning
        /// icon carrying the message, even when the webhook is disabled. A disabled webhook with no
        /// error shows a red block icon. An enabled webhook with no error gets no icon and showText
        /// false.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(
            string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);
            if (dbColumn == "Status")
            {
                var customFields = new Dictionary<string, object>();
                List<Tuple<string, string, string>> icons = new List<Tuple<string, string, string>>();

                var enabled = (bool)rowData["Enabled"];
                var hasError = !string.IsNullOrEmpty((string)rowData["ErrorMessage"]);

                if (hasError)
                {
                    icons.Add(new Tuple<string, string, string>("Warning", "fabric-icon__red", (string)rowData["ErrorMessage"]));
                }
                else if (!enabled)
                {
                    icons.Add(new Tuple<string, string, string>("StatusCircleBlock", "fabric-icon__red", Localization.Disabled));
                }

                customFields.Add("showText", !enabled || hasError);
                customFields.Add("icons", icons);
                return customFields;
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn(ColumnIds.CheckBoxSelect,
              EGridListHeaderDataFlag.gccfNoFilter |
              EGridListHeaderDataFlag.gccfAlignCenter |
              EGridListHeaderDataFlag.gccfPermanentCheckbox);
            // The icon cell view receives the icons and showText built in CustomViewParameters.
            AddDbColumn(Localization.State, ColumnIds.Status, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
              EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.Name, ColumnIds.Name, SqlDbType.NVarChar,
              null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Topic, ColumnIds.Topic, SqlDbType.NVarChar,
              null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.LastInvoked, ColumnIds.LastInvoked, SqlDbType.DateTime,
              null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Created, ColumnIds.Created, SqlDbType.DateTime,
              null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Url, ColumnIds.Url, SqlDbType.NVarChar,
              null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            // These data columns carry the row id and the values read by RowClass and
            // CustomViewParameters.
            AddDataColumn("id", true);
            AddDataColumn("Enabled", false);
            AddDataColumn("ErrorMessage", false);
        }


        /// <summary>
        /// Newest webhooks first.
        /// </summary>
        public override String DefaultSortExpression()
        {
            return "Created DESC";
        }

        public class WebhooksSelectResponse : SelectCallbackResponse
        {
            public WebhooksSelectResponse(WebhooksGrid grid, ControllerContext ctx) :
            base(grid, ctx)
            { }

            public WebhooksSelectResponse(CallbackModel model,
              WebhooksGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            { }

            protected override void FormatQuery()
            {

                // Localized labels are embedded as SQL literals with their single quotes doubled,
                // so a label such as "Don't" becomes 'Don''t'. A webhook with any non-NULL
                // ErrorMessage gets the Error text whatever its Enabled value. The inner join
                // leaves out webhooks with no matching WebhookTopic row.
                _query = @"
                    select w.id, w.[Name], wt.[Name] as Topic, w.LastInvoked, w.Created, w.[Url], w.Enabled, w.ErrorMessage,
                        case when w.Enabled = 1 and w.ErrorMessage is null then '" + Localization.Enabled.Replace("'", "''") + @"'
		                        when w.Enabled = 0 and w.ErrorMessage is null then '" + Localization.Disabled.Replace("'", "''") + @"'
		                        else '" + Localization.Error.Replace("'", "''") + @"'
	                        end as [Status]
                    from Webhook w
                    join WebhookTopic wt on wt.id = w.TopicId";

            }
        }
    }
}

/*
 * Shows the exceptions that belong to one opening-hours record in a web grid. The grid has a
 * checkbox column, an open flag, from and to dates, notes and a hidden key column. The id-based
 * constructor sets OpeningHourId, enables highlight and click-through, and loads saved state. The
 * dictionary constructor, used for callbacks, only reads the id and declares columns. Both the
 * initial select and the "select" callback build the nested select response, whose query returns
 * only rows for this grid's OpeningHourId, so that id must be set before any response is built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.API;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours
{
    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
    public class OpeningHoursExceptionsGrid : WebGrid
    {
        /// <summary>
        /// Profile name that both constructors pass to the WebGrid base.
        /// </summary>
        public const string PROFILE_NAME = "Hd\\OpeningHoursExceptionsListCtrl";

        /// <summary>
        /// DeclareColumns adds a column for each of these. Open, FromDate, ToDate and Notes match
        /// the column aliases in FormatQuery's select list.
        /// </summary>
        public enum ColumnIds
        {
            Open,
            FromDate,
            ToDate,
            Notes,
            cCheckBoxSelect
        }

        public int OpeningHourId { get; private set; }

        /// <summary>
        /// The id is assigned before anything else because InitialSelect and FormatQuery read it.
        /// Columns are declared before LoadState runs.
        /// </summary>
        public OpeningHoursExceptionsGrid(int openingHourId) : base(PROFILE_NAME)
        {
            OpeningHourId = openingHourId;

            AllowHighlight = true;
            AllowClickToUrl = true;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Reads the "openingHourId" entry from the callback data. For example, "12" gives 12,
        /// while a missing key or a value such as "abc" gives 0, and the query then matches
        /// exceptions linked to id 0. Unlike the other constructor, it loads no state and does not
        /// enable highlight or click-through.
        /// </summary>
        public OpeningHoursExceptionsGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            OpeningHourId = additionalData.ContainsKey("openingHourId") && Int32.TryParse(additionalData["openingHourId"], out int openHourId) ? openHourId : 0;
            DeclareColumns();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            // The default state comes from a localized state string resource.
            LoadState(GetStateString(Localization.Admin_OpeningHoursExceptions_StateString));
        }


        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // Stores the id under the same "openingHourId" key that the dictionary constructor
            // reads.
            var resp = new OpeningHoursExceptionsSelectResponse(this, ctx) { AdditionalParameters = { ["openingHourId"] = OpeningHourId.ToString() } };
            // Runs the query synchronously, whereas HandleCallbackAsync awaits ExecuteAsync.
            resp.Execute();

            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new OpeningHoursExceptionsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Returns null when the model is null and for any callback name other than "select". Only
        /// "select" runs the query.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new OpeningHoursExceptionsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            // The permanent checkbox column is added first. The four database columns follow, and
            // "OpeningHoursExceptionId" comes last as the key data column, matching the query's
            // alias. Open is typed as a bit and both dates as DateTime.
            this.AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, (ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox));
            this.AddDbColumn<ColumnIds>(Localization.OpenedUpperCase, ColumnIds.Open, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);
            this.AddDbColumn<ColumnIds>(Localization.From, ColumnIds.FromDate, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight, false, false, null);
            this.AddDbColumn<ColumnIds>(Localization.ToDate2, ColumnIds.ToDate, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight, false, false, null);
            this.AddDbColumn<ColumnIds>(Localization.Notes, ColumnIds.Notes, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);
            AddDataColumn("OpeningHoursExceptionId", true);
        }

        public class OpeningHoursExceptionsSelectResponse : SelectCallbackResponse
        {
            public OpeningHoursExceptionsSelectResponse(OpeningHoursExceptionsGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public OpeningHoursExceptionsSelectResponse(CallbackModel model, OpeningHoursExceptionsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // Renames each tOpeningHoursException column to the alias the grid declares and
                // keeps only rows for one opening-hours record. The Environment.NewLine breaks
                // only lay out the SQL text.
                _query = $"{Environment.NewLine}select {Environment.NewLine}    iOpeningHoursExceptionId OpeningHoursExceptionId, {Environment.NewLine}    dFrom as 'FromDate', {Environment.NewLine}    dTo as 'ToDate', {Environment.NewLine}    bOpen as 'Open', {Environment.NewLine}    mNotes as Notes  {Environment.NewLine}from tOpeningHoursException OE {Environment.NewLine}where liOpeningHoursId = @OpeningHourId";
                // Casts _grid back to this grid type to read OpeningHourId. The id is added as a
                // parameter and not written into the SQL text.
                this._whereParameters.Add("OpeningHourId", ((OpeningHoursExceptionsGrid)this._grid).OpeningHourId);
            }
        }

        public override string DefaultSortExpression()
        {
            // Lists exceptions by start date, earliest first.
            return "FromDate ASC";
        }
    }
}

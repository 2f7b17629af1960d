/*
 * Shows every opening-hours record in a web grid. The columns are a checkbox, name, description,
 * notes, time zone and bank-holiday region, plus an OpeningHourId key and an IsUsed data value.
 * Both constructors declare columns and load saved state, so a grid rebuilt for a callback is set
 * up the same way as the page grid. The initial select and the "select" callback both use the
 * nested response, whose query takes no parameters and returns all records. It also works out a
 * display time zone and whether any SLA refers to each record.
 */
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
    public class OpeningHoursGrid : WebGrid
    {
        public const string PROFILE_NAME = "Hd\\OpeningHoursListCtrl";

        /// <summary>
        /// Apart from the checkbox, each name matches an alias in the select response's query.
        /// </summary>
        public enum ColumnIds
        {
            OpeningHour,
            Description,
            Notes,
            TimeZone,
            ExcludeHolidays,
            cCheckBoxSelect
        }

        /// <summary>
        /// Highlight and click-to-URL are enabled, then columns are declared before the saved state
        /// is loaded.
        /// </summary>
        public OpeningHoursGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// The callback data is ignored because the query needs no parent id, so this simply chains
        /// to the parameterless constructor.
        /// </summary>
        public OpeningHoursGrid(Dictionary<string, string> additionalData) : this()
        {
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            // The default state comes from a localized state string resource.
            LoadState(GetStateString(Localization.Admin_OpeningHours_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // Runs synchronously and adds no parameters, since the query has none.
            var resp = new OpeningHoursSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new OpeningHoursSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Returns null for a null model or for any callback other than "select". Only "select"
        /// runs the query, asynchronously.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new OpeningHoursSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }
        public override void DeclareColumns()
        {
            this.AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, (ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox));

            this.AddDbColumn<ColumnIds>(Localization.Name, ColumnIds.OpeningHour, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);
            this.AddDbColumn<ColumnIds>(Localization.Description, ColumnIds.Description, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);
            this.AddDbColumn<ColumnIds>(Localization.Notes, ColumnIds.Notes, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);
            this.AddDbColumn<ColumnIds>(Localization.TimeZone, ColumnIds.TimeZone, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);
            // Holds the bank-holiday region name, so it is typed NVarChar.
            this.AddDbColumn<ColumnIds>(Localization.ExcludeHolidays, ColumnIds.ExcludeHolidays, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);

            AddDataColumn("OpeningHourId", isKey: true);

            // IsUsed comes from the query's subselect and is added as a non-key data column, not
            // as a displayed database column.
            AddDataColumn("IsUsed", isKey: false);
        }

        public class OpeningHoursSelectResponse : SelectCallbackResponse
        {
            public OpeningHoursSelectResponse(OpeningHoursGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public OpeningHoursSelectResponse(CallbackModel model, OpeningHoursGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // The inner select renames tOpeningHours columns, and its left joins keep records
                // that have no region or time zone. TimeZone is the record's own zone name when it
                // has one. Otherwise it is the tString entry with id 73 joined by a space to the
                // name of the zone whose uid equals the DefaultTimeZone property. If either part
                // is missing, the concatenation gives NULL. IsUsed is 1 when any tSla row refers
                // to the record and NULL, not 0, when none does.
                this._query = @"
select *, (select top 1 1 from tSla where liOpeningHoursId = t.OpeningHourId) as IsUsed
from (select OH.iOpeningHoursId OpeningHourId, OH.sOpeningHours OpeningHour, OH.mDescription as 'Description', mNotes Notes,isnull(TZ.DisplayName,TS.mString+' '+TZD.DisplayName) TimeZone, BHR.sBankHolidayRegion ExcludeHolidays
from tOpeningHours OH 
left join tBankHolidayRegion BHR on OH.BankHolidayRegionId = BHR.iBankHolidayRegionId
left join tProperty TP on TP.sProperty = 'DefaultTimeZone'
left join TimeZone TZ on OH.TimeZoneId = TZ.id  
left join TimeZone TZD on TP.sPropertyValue = TZD.uid 
left join tString TS on TS.iStringId = 73 ) t";
            }
        }

        public override string DefaultSortExpression()
        {
            // Lists records by name in ascending order.
            return "OpeningHour ASC";
        }
    }
}

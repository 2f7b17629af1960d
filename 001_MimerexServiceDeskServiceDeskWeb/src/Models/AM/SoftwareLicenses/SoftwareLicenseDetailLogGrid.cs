using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    /// <summary>
    /// The change history of one license (LicHistLog), newest first.
    /// </summary>
    public class SoftwareLicenseDetailLogGrid : WebGrid
    {
        public const string PROFILE_NAME = @"AM\SoftwareLicenseLogGrid";

        public enum ColumnIds
        {
            LogDate,
            Person,
            Message
        }

        public int SoftwareLicenseId { get; set; }

        public SoftwareLicenseDetailLogGrid(int softwareLicenseId) : base(PROFILE_NAME)
        {
            SoftwareLicenseId = softwareLicenseId;
            AllowHighlight = true;
            ProfileType = GridProfileType.AM;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Callback entry point; "softwareLicenseId" must hold the license's id.
        /// </summary>
        public SoftwareLicenseDetailLogGrid(Dictionary<string, string> additionalData) : this(int.Parse(additionalData["softwareLicenseId"])) { }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(LoadDefaultStateFromDefaultProfile()));
        }

        public override void DeclareColumns()
        {
            AddDbColumn(Localization.Date, ColumnIds.LogDate, SqlDbType.DateTime, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.Person, ColumnIds.Person, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Message, ColumnIds.Message, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfWrapText);

            AddDataColumn("id", true);
        }

        public override string DefaultSortExpression()
        {
            return "[LogDate] DESC";
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new SoftwareLicenseLogSelectResponse(this, ctx);
            resp.Execute();
            resp.AdditionalParameters["softwareLicenseId"] = SoftwareLicenseId.ToString();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SoftwareLicenseLogSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
                return null;

            if (model.callback == CallbackModel.Callbacks.SELECT)
            {
                resp = new SoftwareLicenseLogSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }
            return resp;
        }

        public class SoftwareLicenseLogSelectResponse : SelectCallbackResponse
        {
            public SoftwareLicenseLogSelectResponse(SoftwareLicenseDetailLogGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            public SoftwareLicenseLogSelectResponse(CallbackModel model, SoftwareLicenseDetailLogGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                _query = @"
                    select l.id, l.LogDate, p.sPerson Person, l.Message
                    from LicHistLog l
                    left join tPerson p on p.iPersonId = l.PersonId
                    where l.LicHistId = @softwareLicenseId";

                _whereParameters.Add("softwareLicenseId", ((SoftwareLicenseDetailLogGrid)_grid).SoftwareLicenseId, DbType.Int32);
            }
        }
    }
}

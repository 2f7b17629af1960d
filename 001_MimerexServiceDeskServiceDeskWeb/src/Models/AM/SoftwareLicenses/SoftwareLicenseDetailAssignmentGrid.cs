using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    /// <summary>
    /// The assignments of one license (tblLicHistItem): the object, and for a license counted per
    /// computer the number of licenses assigned to it.
    /// </summary>
    public class SoftwareLicenseDetailAssignmentGrid : WebGrid
    {
        public const string PROFILE_NAME = @"AM\SoftwareLicenseAssignmentGrid";

        public enum ColumnIds
        {
            CheckBoxSelect,
            NodeName,
            LicensesCount,
            txtInventoryNum,
            txtDepartment,
            ActivationKey,
            txtMemo,
            AutoAssigned
        }

        public int SoftwareLicenseId { get; set; }

        public tblLicHist.LicenseKind QuantityUnit { get; set; }

        public SoftwareLicenseDetailAssignmentGrid(int softwareLicenseId, tblLicHist.LicenseKind quantityUnit) : base(PROFILE_NAME)
        {
            SoftwareLicenseId = softwareLicenseId;
            QuantityUnit = quantityUnit;
            AllowHighlight = true;
            AllowClickToUrl = true;
            ProfileType = GridProfileType.AM;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Callback entry point; "softwareLicenseId" and "quantityUnit" (the LicenseKind's number)
        /// come from InitialSelect.
        /// </summary>
        public SoftwareLicenseDetailAssignmentGrid(Dictionary<string, string> additionalData)
            : this(int.Parse(additionalData["softwareLicenseId"]), (tblLicHist.LicenseKind)int.Parse(additionalData["quantityUnit"])) { }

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
            AddCheckboxColumn(ColumnIds.CheckBoxSelect);

            AddDbColumn(Localization.Object, ColumnIds.NodeName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // Only a license counted per computer assigns a number of licenses to an object.
            if (QuantityUnit == tblLicHist.LicenseKind.PerComputer)
            {
                AddDbColumn(Localization.Count, ColumnIds.LicensesCount, SqlDbType.Int, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            }
            AddDbColumn(Localization.AssetNumber, ColumnIds.txtInventoryNum, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.CostCenter, ColumnIds.txtDepartment, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.ActivationKey, ColumnIds.ActivationKey, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Note, ColumnIds.txtMemo, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.AutomaticAssignment, ColumnIds.AutoAssigned, SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDataColumn("intLicHistItemId", true);
            AddDataColumn("NodeId");
        }

        public override string DefaultSortExpression()
        {
            return "[NodeName] ASC";
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // An assignment without an object has no link.
            if (dbColumn == nameof(ColumnIds.NodeName) && rowData["NodeId"] != null)
            {
                UrlHelper url = new UrlHelper(ctx.RequestContext);
                return new Dictionary<string, object>
                {
                    { "text", (string)rowData["NodeName"] },
                    { "url", url.DefaultAction("Index", "Object", new { id = (int)rowData["NodeId"] }) }
                };
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new SoftwareLicenseAssignmentSelectResponse(this, ctx);
            resp.Execute();
            resp.AdditionalParameters["softwareLicenseId"] = SoftwareLicenseId.ToString();
            resp.AdditionalParameters["quantityUnit"] = ((int)QuantityUnit).ToString();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SoftwareLicenseAssignmentSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
                return null;

            if (model.callback == CallbackModel.Callbacks.SELECT)
            {
                resp = new SoftwareLicenseAssignmentSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }
            return resp;
        }

        public class SoftwareLicenseAssignmentSelectResponse : SelectCallbackResponse
        {
            public SoftwareLicenseAssignmentSelectResponse(SoftwareLicenseDetailAssignmentGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            public SoftwareLicenseAssignmentSelectResponse(CallbackModel model, SoftwareLicenseDetailAssignmentGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                _query = @"
                    select i.intLicHistItemId, i.NodeId, n.txtName NodeName, i.LicensesCount, i.txtInventoryNum,
                        i.txtDepartment, i.ActivationKey, i.txtMemo, i.AutoAssigned
                    from tblLicHistItem i
                    left join tblNode n on n.intNodeId = i.NodeId
                    where i.lintLicHistId = @softwareLicenseId";

                _whereParameters.Add("softwareLicenseId", ((SoftwareLicenseDetailAssignmentGrid)_grid).SoftwareLicenseId, DbType.Int32);
            }
        }
    }
}

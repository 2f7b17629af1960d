/*
 * Lists the license-history records related to one software license, with each row showing the
 * related license's fields and then, under "from license" headings, the fields of the license it
 * was related from. The constructor stores the license id, declares the columns and then loads
 * saved state. Every select, first or from a callback, goes through the nested select response,
 * which queries a table-valued function with that id and the current person's id. The query adds a
 * per-row canRead flag, which CustomViewParameters combines with EndLicHistId to make the
 * license-name cell a link to the related license.
 */
using System;

using System.Collections.Generic;
using System.Data;
using System.Linq;

using System.Web;
using System.Web.Mvc;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Callbacks = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseDetailRelatedLicensesGrid : WebGrid
    {
        /// <summary>
        /// The enum names serve as column identifiers and, through ToString, as row-data keys and
        /// sort text, so renaming a member changes the string that CustomViewParameters and
        /// DefaultSortExpression compare against.
        /// </summary>
        public enum ColumnIds
        {
            CheckBoxSelect,

            EndLicHistRelation,
            Straight,
            ModifiedDate,
            ModifiedByPerson,
            EndDteDate,
            EndTxtLicName,
            EndTxtProductName,
            coEndLicCount,
            EndTxtResellerCompany,
            EndTxtLicType,
            EndTxtProductType,
            EndIntCurrentCount,
            EndIntAssignedCount,
            EndDteDateExpire,
            EndTxtActivationKey,
            EndTxtInventoryNum,
            EndTxtInvoice,
            EndTxtLang,
            EndBolDowngrade,
            EndTxtMemo,
            BeginDteDate,
            BeginTxtLicName,
            BeginTxtProductName,
            BeginTxtResellerCompany,
            BeginTxtLicType,
            BeginTxtProductType,
            BeginIntCurrentCount,
            BeginIntAssignedCount,
            BeginDteDateExpire,
            BeginTxtActivationKey,
            BeginTxtInventoryNum,
            BeginTxtInvoice,
            BeginTxtLang,
            BeginBolDowngrade,
            BeginTxtMemo,
            BeginLicHistRelation
        }
        /// <summary>
        /// Every constructor passes this name to the WebGrid base constructor.
        /// </summary>
        public const string PROFILE_NAME = "LicenseRelations";

        /*_______________________________________________________________________*/
        public int SoftwareLicenseId { get; set; }

        /*_______________________________________________________________________*/
        public SoftwareLicenseDetailRelatedLicensesGrid(int softwareLicenseId)
            : base(PROFILE_NAME)
        {
            // The id is stored first because InitialSelect and the select response's FormatQuery
            // read it back from this property.
            this.SoftwareLicenseId = softwareLicenseId;
            AllowHighlight = true;
            ProfileType = GridProfileType.AM;

            // DeclareColumns runs before LoadState, so the columns are already registered when the
            // state is loaded.
            DeclareColumns();
            LoadState();
        }

        /*_______________________________________________________________________*/
        public SoftwareLicenseDetailRelatedLicensesGrid(Dictionary<string, string> additionalData)
            : this(int.Parse(additionalData["softwareLicenseId"]))
        { }

        /*_______________________________________________________________________*/
        public override void LoadDefaultState()
        {
            // Default state comes from a localized resource string, so the default layout can
            // differ by resource culture rather than being fixed in code.
            LoadState(GetStateString(Resources.Localization.Asset_SoftwareLicenseRelationsGrid_StateString));
        }

        /*_______________________________________________________________________*/
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // The "softwareLicenseId" key and its decimal-string value match what the dictionary
            // constructor reads back with int.Parse, so a grid rebuilt from these parameters gets
            // the same id; for example, 42 goes out as "42" and comes back as 42.
            SoftwareLicenseDetailRelatedLicensesGridSelectResponse response = new SoftwareLicenseDetailRelatedLicensesGridSelectResponse(this, ctx)
            {
                AdditionalParameters =
                    {
                        ["softwareLicenseId"] = SoftwareLicenseId.ToString()
                    }
            };
            // The first select runs synchronously here, while callback selects run through
            // ExecuteAsync in HandleCallbackAsync.
            response.Execute();
            return response;
        }

        /*_______________________________________________________________________*/
        public override SelectCallbackResponse GetSelCallRes(Callbacks.CallbackModel model, ControllerContext ctx)
        {
            // The response is returned without being executed, unlike in InitialSelect and
            // HandleCallbackAsync, so running it is left to the caller.
            return new SoftwareLicenseDetailRelatedLicensesGridSelectResponse(model, this, ctx);            
        }

        /*_______________________________________________________________________*/
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // Only the license-name column gets custom view parameters, which feed the LinkCell
            // view declared for that column; every other column falls through to the base.
            if (dbColumn == ColumnIds.EndTxtLicName.ToString())
            {
                UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);

                // A row whose EndLicHistId is null has no license to link to and drops to the base
                // parameters. Otherwise showLink is true only when canRead, which the query
                // computes as 1 or 0, converts to the string "1"; a row with canRead 0 keeps its
                // text but gets showLink false.
                if (rowData["EndLicHistId"] != null)
                    return new Dictionary<string, object>
                    {
                        { "text", rowData[ColumnIds.EndTxtLicName.ToString()] },
                        { "url",  urlHelper.DefaultAction("Index", "SoftwareLicense", new { id = (int)rowData["EndLicHistId"] }) },
                        { "showLink", (rowData["canRead"].ToString() == "1") ? true : false },
                        { "openNewTab", true }
                    };
            }

            // Base parameters also cover the license-name column when the row has no EndLicHistId.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /*_______________________________________________________________________*/
        public override async System.Threading.Tasks.Task<CallbackResponse> HandleCallbackAsync(Callbacks.CallbackModel model, ControllerContext ctx)
        {
            // Stays null unless the callback is a select, so callers get null for a null model and
            // for any other callback name.
            CallbackResponse resp = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new SoftwareLicenseDetailRelatedLicensesGridSelectResponse(model, this, ctx);
                // The cast is needed because resp is typed as the general CallbackResponse, which
                // has no ExecuteAsync here.
                await ((SelectCallbackResponse)resp).ExecuteAsync();
            }

            return resp;
        }

        /*_______________________________________________________________________*/
        public override void DeclareColumns()
        {
            // The selection checkbox column is centred, cannot be filtered, and carries the
            // permanent-checkbox flag.
            AddCheckboxColumn(ColumnIds.CheckBoxSelect,
                        EGridListHeaderDataFlag.gccfNoFilter |
                        EGridListHeaderDataFlag.gccfAlignCenter |
                        EGridListHeaderDataFlag.gccfPermanentCheckbox);

            // Each data column takes its header from Localization and its SQL type from the
            // SqlDbType argument, and all are sortable and left-aligned; the enum member names the
            // result column it binds to.
            AddDbColumn(Localization.RelationType, ColumnIds.EndLicHistRelation, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.Direct, ColumnIds.Straight, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.ModifiedDate, ColumnIds.ModifiedDate, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.ModifiedByPerson, ColumnIds.ModifiedByPerson, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.ValidFrom, ColumnIds.EndDteDate, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            // The only column with a cell template; that template receives its text, url and link
            // flags from CustomViewParameters.
            AddDbColumn(Localization.LicenseName, ColumnIds.EndTxtLicName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.Product, ColumnIds.EndTxtProductName, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.Vendor, ColumnIds.EndTxtResellerCompany, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.LicenseType, ColumnIds.EndTxtLicType, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.ProductType, ColumnIds.EndTxtProductType, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.ValidLicenses, ColumnIds.EndIntCurrentCount, SqlDbType.Int, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.LicensesAssigned, ColumnIds.EndIntAssignedCount, SqlDbType.Int, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.ValidTo, ColumnIds.EndDteDateExpire, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.ActivationKey, ColumnIds.EndTxtActivationKey, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.AssetNumber, ColumnIds.EndTxtInventoryNum, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.Document, ColumnIds.EndTxtInvoice, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.ProductLanguage, ColumnIds.EndTxtLang, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.SubstituteProducts, ColumnIds.EndBolDowngrade, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.Notes, ColumnIds.EndTxtMemo, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);

            // From here on, the Begin columns repeat the related license's fields for the other
            // end of the relation, under "from license" headings.
            AddDbColumn(Localization.FromLicenseValidFrom, ColumnIds.BeginDteDate, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseProduct, ColumnIds.BeginTxtLicName, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseLicenseName, ColumnIds.BeginTxtProductName, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseVendor, ColumnIds.BeginTxtResellerCompany, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseLicenseType, ColumnIds.BeginTxtLicType, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseProductType, ColumnIds.BeginTxtProductType, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseValidLicenses, ColumnIds.BeginIntCurrentCount, SqlDbType.Int, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseAllocatedLicense, ColumnIds.BeginIntAssignedCount, SqlDbType.Int, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseValidTo, ColumnIds.BeginDteDateExpire, SqlDbType.DateTime , null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseActivationKey, ColumnIds.BeginTxtActivationKey, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseInventoryNumber, ColumnIds.BeginTxtInventoryNum, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseDocument, ColumnIds.BeginTxtInvoice, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseProductLanguage, ColumnIds.BeginTxtLang, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseSubstituteProducts, ColumnIds.BeginBolDowngrade, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseNote, ColumnIds.BeginTxtMemo, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);
            AddDbColumn(Localization.FromLicenseLinkType, ColumnIds.BeginLicHistRelation, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                        false, false, null);

            // These data columns carry values that are not shown as headed columns: EndLicHistId
            // and canRead are read row by row in CustomViewParameters, and canRead exists only
            // because FormatQuery adds it to the select list.
            AddDataColumn("id", true);
            AddDataColumn("EndLicHistId", false);
            AddDataColumn("canRead", false);
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// The text must match ColumnIds.EndLicHistRelation and the function's result column of
        /// that name; nothing ties the two together at compile time.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "EndLicHistRelation";
        }

        /*_______________________________________________________________________*/
        public class SoftwareLicenseDetailRelatedLicensesGridSelectResponse : SelectCallbackResponse
        {
            /// <summary>
            /// Used by InitialSelect, which supplies no callback model.
            /// </summary>
            public SoftwareLicenseDetailRelatedLicensesGridSelectResponse(SoftwareLicenseDetailRelatedLicensesGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            { }

            /// <summary>
            /// Used for callbacks, where the incoming model accompanies the grid.
            /// </summary>
            public SoftwareLicenseDetailRelatedLicensesGridSelectResponse(Callbacks.CallbackModel model, SoftwareLicenseDetailRelatedLicensesGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            { }

            protected override void FormatQuery()
            {
                // The function's alias LHR is required because the read-rights subquery from
                // CanRead refers to LHR.EndLicHistId; renaming the alias in only one place breaks
                // the SQL.
                _query =
@"select *, canRead = " + CanRead() + @" 
                            from dbo.ftLicHistRelations(@softwareLicenseId) LHR";

                // softwareLicenseId fills the function argument; personId is added on every
                // select, although only the non-admin form of CanRead uses it.
                _whereParameters.Add("softwareLicenseId", ((SoftwareLicenseDetailRelatedLicensesGrid)_grid).SoftwareLicenseId, DbType.Int32);
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
            }

            private string CanRead()
            {
                if (!PersonPrincipal.CurrentPerson.IsAMAdmin())
                    return
    @"case when exists(SELECT TOP 1 1 FROM tblLicHist LH
			                                                left join tblLicHistItem LHI on LHI.lintLicHistId = LH.intLicHistId
			                                                INNER JOIN vLicRight_Read LRR ON ISNULL(LRR.NodeId, 0) = ISNULL(LH.OrganizationNodeId, 0) AND LRR.PersonId = @personId
			                                                where LH.intLicHistId = LHR.EndLicHistId) THEN 1 ELSE 0 END";

                // AM admins skip the rights check: canRead is the constant 1, so every row with an
                // EndLicHistId shows its link.
                return "1";
            }
        }
    }
}

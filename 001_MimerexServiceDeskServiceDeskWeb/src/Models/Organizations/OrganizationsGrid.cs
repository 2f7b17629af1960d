/*
 * Lists organization records in a web grid that is sorted by name unless a saved sort applies.
 * Constructing the grid declares its columns and then loads saved state. A select builds an
 * OrganizationsSelectResponse, whose FormatQuery writes SQL over tAccount joined to person names
 * and custom fields and binds the show-removed flag as a parameter. The first page select runs
 * synchronously and later "select" callbacks run asynchronously. Rows for removed organizations
 * get a distinct CSS class.
 */
using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Organizations
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager")]
    public class OrganizationsGrid : WebGrid
    {
        /// <summary>
        /// Address, Address2, sCreatedByPerson, sModifiedByPerson and sRemovedByPerson match
        /// aliases that FormatQuery assigns in its select list.
        /// </summary>
        public enum ColumnIds
        {
            sIcon,
            sAccount,
            dCreated,
            dModified,
            dRemoved,
            sModifiedByPerson,
            sCreatedByPerson,
            sRemovedByPerson,
            sEmployeeCount,
            Phone,
            Phone2,
            Email,
            Email2,
            Web,
            Fax,
            IdentificationNumber,
            TaxIdentificationNumber,
            Address,
            Address2,
            cCheckBoxSelect
        }

        public const string PROFILE_NAME = "Hd\\AccountListCtrl";

        /// <summary>
        /// Columns are declared before LoadState runs, so the state loaded for PROFILE_NAME is
        /// applied to a grid whose column set already exists.
        /// </summary>
        public OrganizationsGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// The parameterless constructor runs first, so a showRemoved entry overrides any value
        /// LoadState set. Without the key, ShowRemoved keeps that value.
        /// </summary>
        public OrganizationsGrid(Dictionary<string, string> additionalData)
            : this()
        {
            if (additionalData.ContainsKey("showRemoved"))
            {
                // bool.Parse accepts only "true" or "false" in any case. Any other text, such as
                // "1", throws FormatException.
                ShowRemoved = bool.Parse(additionalData["showRemoved"]);
            }
        }

        public override bool EmptyInitialSelect() { return true; }//show no content by default

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_Organizations_StateString), null);
        }

        /// <summary>
        /// Builds and runs the query synchronously for the first render, then returns the response
        /// with its query already executed.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new OrganizationsSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        /// <summary>
        /// Unlike InitialSelect, this does not execute the response it creates.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new OrganizationsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Returns null both for a null model and for any callback name other than "select". Only
        /// "select" builds a response and awaits its query.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new OrganizationsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// An organization with a non-null dRemoved gets "grid-ticket-closed " with a trailing
        /// space, and an active one gets an empty string. dRemoved is also registered as a data
        /// column in DeclareColumns.
        /// </summary>
        public override string RowClass(IDictionary<string, object> rowData, System.Web.Mvc.ControllerContext ctx)
        {
            string cls = "";

            if (rowData["dRemoved"] != null)
                cls += "grid-ticket-closed ";
                            
            return cls;
        }

        /// <summary>
        /// Adds the checkbox first, then the displayed database columns, then hidden data columns
        /// for the id, name and removal date, then the custom fields.
        /// </summary>
        public override void DeclareColumns()
        {
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect, EGridListHeaderDataFlag.gccfNoFilter | EGridListHeaderDataFlag.gccfAlignCenter | EGridListHeaderDataFlag.gccfPermanentCheckbox);
            AddDbColumn(Localization.Name, ColumnIds.sAccount, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Phone, ColumnIds.Phone, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Phone2, ColumnIds.Phone2, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Fax, ColumnIds.Fax, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Email, ColumnIds.Email, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Email2, ColumnIds.Email2, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Address, ColumnIds.Address, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Address2, ColumnIds.Address2, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Web, ColumnIds.Web, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.IdentificationNumber, ColumnIds.IdentificationNumber, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.TaxIdentificationNumber, ColumnIds.TaxIdentificationNumber, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Created, ColumnIds.dCreated, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.ModifiedDate, ColumnIds.dModified, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.Removed_1, ColumnIds.dRemoved, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.ModifiedByPerson, ColumnIds.sModifiedByPerson, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDataColumn("iAccountId", true);
            AddDataColumn("sAccount", false);
            AddDataColumn("dRemoved", false);
            // "CACCOUNT" is the same alias that FormatQuery uses for its LEFT JOIN of
            // tAccountCust.
            AddCustomColumns("tAccountCust", "CACCOUNT", "", "");
        }

        public override string DefaultSortExpression() { return "sAccount ASC"; }

        public class OrganizationsSelectResponse : SelectCallbackResponse
        {
            public OrganizationsSelectResponse(OrganizationsGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            { }

            public OrganizationsSelectResponse(CallbackModel model, OrganizationsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            { }

            /// <summary>
            /// The person joins are LEFT JOINs, so an organization with no creating, modifying or
            /// removing person still appears, with NULL in that name column. When showRemoved is
            /// false, only rows whose dRemoved is NULL pass. When it is 1, the OR lets every row
            /// pass, including removed ones.
            /// </summary>
            protected override void FormatQuery()
            {
                _query =
$@"
 SELECT A.*, 
dbo.fAddressString(A.AddressId) as Address, dbo.fAddressString(A.Address2Id) as Address2, 
PCREATE.sPerson sCreatedByPerson, PMODIFY.sPerson sModifiedByPerson, PREMOVE.sPerson sRemovedByPerson 
{SelectCustomColumns()}
FROM tAccount A 
LEFT JOIN tPerson PCREATE ON PCREATE.iPersonId = A.liCreatedPersonId 
LEFT JOIN tPerson PMODIFY ON PMODIFY.iPersonId = A.liModifiedPersonId 
LEFT JOIN tPerson PREMOVE ON PREMOVE.iPersonId = A.liRemovedPersonId 
LEFT JOIN tAccountCust CACCOUNT ON A.iAccountId = CACCOUNT.liAccountId 
WHERE (A.dRemoved IS NULL OR @showRemoved = 1)
";
                // The flag is bound as a Boolean parameter to match @showRemoved rather than
                // written into the SQL text.
                _whereParameters.Add("showRemoved", _grid.ShowRemoved, DbType.Boolean);
            }            
        }
    }

    /// <summary>
    /// Page model whose grid comes from the parameterless constructor, so no showRemoved override
    /// is applied here.
    /// </summary>
    public class OrganizationsModel
    {
        public OrganizationsModel()
        {
            Grid = new OrganizationsGrid();
        }
        public OrganizationsGrid Grid { get; set; }
    }
}

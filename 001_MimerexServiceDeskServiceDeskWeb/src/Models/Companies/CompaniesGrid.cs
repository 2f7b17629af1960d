/*
 * Grid of companies (tAccount rows) that declares its columns, restores a saved layout, and
 * answers select callbacks with a SQL query built by the nested CompaniesSelectResponse. The
 * constructor sets flags, then declares columns, then loads state, so state can refer to the
 * declared columns. Custom columns come from tAccountCust only for contact readers or managers,
 * and the query joins that table under the same alias CACCOUNT. The ShowRemoved flag travels from
 * the constructor data into the query parameter that decides whether removed companies appear.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.API;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Companies
{
	public class CompaniesGrid : WebGrid
	{
		public const string PROFILE_NAME = "Hd\\HdAccountListCtrl";
		public enum ViewMode { mCompany, mSearch }
        #region Cols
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

            #region Przypisanie customowych kolumn

            Phone,
            Phone2,
            Email,
            Email2,
            Web,
            Fax,
            IdentificationNumber,
            TaxIdentificationNumber,
            Address,
            Address2

            #endregion
        }
        #endregion

		public ViewMode Mode { get; protected set; }

		public CompaniesGrid() : this(ViewMode.mCompany, PROFILE_NAME) { }

        public CompaniesGrid(Dictionary<string, string> additionalData) : this(additionalData, ViewMode.mCompany, PROFILE_NAME) { }

        protected CompaniesGrid(ViewMode mode, string name) : base(name)
		{
			Mode = mode;
			this.AllowHighlight = true;
			this.ShowRemoved = false;
			DeclareColumns();
			LoadState();
		}

        /// <summary>
        /// Runs after the chained constructor has declared columns and loaded state, so a supplied
        /// "showRemoved" overrides the false default; bool.Parse throws on anything but "true" or
        /// "false", ignoring case and surrounding spaces.
        /// </summary>
        protected CompaniesGrid(Dictionary<string, string> additionalData, ViewMode mode, string name) : this(mode, name)
        {
            if (additionalData.ContainsKey("showRemoved"))
	            ShowRemoved = bool.Parse(additionalData["showRemoved"]);
        }


        /// <summary>
        /// Uses the profile's default layout when there is one, otherwise the localized built-in
        /// layout string.
        /// </summary>
        public override void LoadDefaultState()
		{
			var state = LoadDefaultStateFromDefaultProfile();

			if (state == null)
				state = Localization.CompaniesGrid;

			LoadState(GetStateString(state), null);
		}

		public override void DeclareColumns()
		{
			// Columns are added in this order; the database fields are all text.
			AddDbColumn(Localization.Name, ColumnIds.sAccount, SqlDbType.NVarChar);
			AddDbColumn(Localization.Phone, ColumnIds.Phone, SqlDbType.NVarChar);
			AddDbColumn(Localization.Phone2, ColumnIds.Phone2, SqlDbType.NVarChar);
            AddDbColumn(Localization.Fax, ColumnIds.Fax, SqlDbType.NVarChar);
            AddDbColumn(Localization.Email, ColumnIds.Email, SqlDbType.NVarChar);
			AddDbColumn(Localization.Email2, ColumnIds.Email2, SqlDbType.NVarChar);
			AddDbColumn(Localization.Address, ColumnIds.Address, SqlDbType.NVarChar);
			AddDbColumn(Localization.Address2, ColumnIds.Address2, SqlDbType.NVarChar);
            AddDbColumn(Localization.Web, ColumnIds.Web, SqlDbType.NVarChar);
            AddDbColumn(Localization.IdentificationNumber, ColumnIds.IdentificationNumber, SqlDbType.NVarChar);
            AddDbColumn(Localization.TaxIdentificationNumber, ColumnIds.TaxIdentificationNumber, SqlDbType.NVarChar);

            AddDataColumn("iAccountId", true);
			AddDataColumn("sAccount");

			// The "CACCOUNT" alias must match the INNER JOIN alias in FormatQuery, where
			// SelectCustomColumns fills the {0} slot.
			if (PersonPrincipal.CurrentPerson.IsContactsReader() || PersonPrincipal.CurrentPerson.IsContactManager())
			{
				AddCustomColumns("tAccountCust", "CACCOUNT");
			}
		}

		public override string DefaultSortExpression()
		{
			// nameof keeps the sort key equal to the enum member, giving "sAccount ASC".
			return $"{nameof(ColumnIds.sAccount)} ASC";
		}

		public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
		{
			CallbackResponse resp = null;
			// A null model, or any callback other than "select", yields null, so callers must
			// allow a null response.
			if (model == null)
				return null;

			if (model.callback == "select")
			{
				resp = new CompaniesSelectResponse(model, this, ctx);

				await resp.ExecuteAsync();
			}

			return resp;
		}

		public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
		{
			// Unlike HandleCallbackAsync this executes synchronously, for the grid's first load.
			var res = new CompaniesSelectResponse(this, ctx);
			res.Execute();
			return res;
		}

		public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
		{
			// Returns the response without executing it; the caller decides when to run it.
			return new CompaniesSelectResponse(model, this, ctx);
		}

		public class CompaniesSelectResponse : SelectCallbackResponse
		{
			public CompaniesSelectResponse(CompaniesGrid grid, ControllerContext ctx) : base(grid, ctx) { }

			public CompaniesSelectResponse(CallbackModel model, CompaniesGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

			protected override void FormatQuery()
			{
				// The INNER JOIN drops accounts with no tAccountCust row. Addresses come from
				// fAddressString via OUTER APPLY, and EmployeeCount comes from a LEFT JOIN of
				// per-account person counts, so a company with no people gets NULL rather than 0.
				// sIcon is selected as an empty string so the icon column always has a value.
				_query = string.Format(@"
SELECT A.*, '' AS sIcon, Addresses.[Address], Addresses.Address2, PA.EmployeeCount 
	--,PCREATE.sPerson sCreatedByPerson, PMODIFY.sPerson sModifiedByPerson, PREMOVE.sPerson sRemovedByPerson
	{0}
FROM tAccount A 
    INNER JOIN tAccountCust CACCOUNT ON A.iAccountId = CACCOUNT.liAccountId 
	--LEFT JOIN tPerson PCREATE ON PCREATE.iPersonId = A.liCreatedPersonId 
	--LEFT JOIN tPerson PMODIFY ON PMODIFY.iPersonId = A.liModifiedPersonId 
	--LEFT JOIN tPerson PREMOVE ON PREMOVE.iPersonId = A.liRemovedPersonId 
	
	OUTER APPLY
	(
		SELECT dbo.fAddressString(A.AddressId) AS [Address], dbo.fAddressString(A.Address2Id) AS Address2
		FROM tAccount
		WHERE iAccountId = A.iAccountId
	) AS Addresses
	LEFT JOIN (SELECT P.liAccountId AccountId, count(*) EmployeeCount FROM tPerson P GROUP BY P.liAccountId) AS PA ON PA.AccountId = A.iAccountId
WHERE (A.dRemoved IS NULL OR @ShowRemoved = 1)
", SelectCustomColumns());

				// Binds the grid's ShowRemoved flag as a boolean; with false, the WHERE clause
				// keeps only rows whose dRemoved is NULL.
				_whereParameters.Add("showRemoved", _grid.ShowRemoved, DbType.Boolean);
			}

		}
	}
}

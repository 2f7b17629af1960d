/*
 * Searches companies for the company grid in search view mode, matching accounts through the
 * ftCompanySearch table function. The grid holds the expression, and each select goes through the
 * nested SearchCompaniesSelectResponse, whose FormatQuery builds the SQL and binds the expression
 * as a parameter. InitialSelect runs the query synchronously and then puts the expression into
 * AdditionalParameters under "expression". The dictionary constructor reads that key back and
 * falls back to an empty string. Only the "select" callback produces a response; any other
 * callback returns null.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Companies;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models {
	public class SearchCompaniesGrid : CompaniesGrid {
		public const string PROFILE_NAME = "WebApp\\SearchCompaniesGrid";
		public string Expression { get; set; }

		public SearchCompaniesGrid() : base(ViewMode.mSearch, PROFILE_NAME) { }

		public SearchCompaniesGrid(Dictionary<string, string> additionalData)
			: base(additionalData, ViewMode.mSearch, PROFILE_NAME) {
			// A missing "expression" key gives an empty search rather than an exception.
			Expression = additionalData.ContainsKey("expression") ? additionalData["expression"] : "";
		}

		public SearchCompaniesGrid(string expression) : base(ViewMode.mSearch, PROFILE_NAME) {
			Expression = expression;
		}

		public override SelectCallbackResponse InitialSelect(ControllerContext ctx) {
			SearchCompaniesSelectResponse sel = new SearchCompaniesSelectResponse(this, ctx);
			sel.Execute();
			// Set after Execute, so it travels with the response and does not affect the query
			// just run.
			sel.AdditionalParameters["expression"] = Expression;
			return sel;
		}

		public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx) {
			return new SearchCompaniesSelectResponse(model, this, ctx);
		}

		public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx) {
			CallbackResponse resp = null;
			// A null model, or any callback other than "select", yields a null response.
			if (model == null) return null;
			if (model.callback == "select") {
				resp = new SearchCompaniesSelectResponse(model, this, ctx);
				await resp.ExecuteAsync();
			}
			return resp;
		}


		public class SearchCompaniesSelectResponse : SelectCallbackResponse {
			public SearchCompaniesSelectResponse(SearchCompaniesGrid grid, ControllerContext ctx) : base(grid, ctx) { }
			public SearchCompaniesSelectResponse(CallbackModel model, SearchCompaniesGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

			protected override void FormatQuery() {
				// {0} takes the custom columns, {1} the current person id and {2} that person's
				// account id. A row passes if the person holds a role with RoleBehaviorId 7 or 27,
				// or if the account is the person's own.
				_query = @"
SELECT A.*, '' AS sIcon, CS.[Address], CS.Address2
	{0}
FROM tAccount A 
	INNER JOIN tAccountCust CACCOUNT ON A.iAccountId = CACCOUNT.liAccountId 
	INNER JOIN dbo.ftCompanySearch(@Expression,NULL) AS CS ON CS.AccountId = A.iAccountId
WHERE A.dRemoved IS NULL 
and ( 
    --uživatel ve skupině čtenáři kontaktů nebo správci kontaktů
	exists (select top 1 iRolePersonId from tRolePerson
				join tRole on liRolePersonRoleId = iRoleId and RoleBehaviorId in (7, 27)
				where liRolePersonPersonId = {1})
	or
	--pouze svoji organizaci
	(A.iAccountId = {2} and A.dRemoved is null)
)";
				// With no account, the literal NULL is inserted, so "A.iAccountId = NULL" is never
				// true and only the role check can admit rows.
				_query = string.Format(_query, SelectCustomColumns(), PersonPrincipal.CurrentPersonId, PersonPrincipal.CurrentPerson.liAccountId?.ToString() ?? "NULL");
				// The expression is bound as a parameter, not formatted into the SQL text.
				_whereParameters.Add("Expression", ((SearchCompaniesGrid)_grid).Expression, DbType.String);
			}
		}
	}
}

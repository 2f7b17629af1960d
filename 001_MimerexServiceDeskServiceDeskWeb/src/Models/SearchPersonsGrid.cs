using Mimerex.API.Model;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Persons;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Persons.PersonsGrid;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models {
	public class SearchPersonsGrid : PersonsGrid {
		public const string PROFILE_NAME = "WebApp\\SearchPersonsGrid";
		public string Expression { get; set; }

		public SearchPersonsGrid() : base(ViewMode.mSearch, PROFILE_NAME) { }

		public SearchPersonsGrid(string expression) : base(ViewMode.mSearch, PROFILE_NAME) {
			Expression = expression;
		}

		public SearchPersonsGrid(Dictionary<string, string> additionalData) : base(additionalData, ViewMode.mSearch, PROFILE_NAME) {
			Expression = additionalData.ContainsKey("expression") ? additionalData["expression"] : "";
		}

		public override SelectCallbackResponse InitialSelect(ControllerContext ctx) {
			SearchPersonsSelectResponse sel = new SearchPersonsSelectResponse(this, ctx);
			sel.Execute();
			sel.AdditionalParameters["expression"] = Expression;
			return sel;
		}

		public override bool EmptyInitialSelect() {
			return true;
		}

		public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx) {
			return new SearchPersonsSelectResponse(model, this, ctx);
		}

		public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx) {
			CallbackResponse resp = null;
			if (model == null) return null;
			if (model.callback == "select") {
				resp = new SearchPersonsSelectResponse(model, this, ctx);
				await resp.ExecuteAsync();
			}
			return resp;
		}


		public class SearchPersonsSelectResponse : SelectCallbackResponse {
			private readonly System.Lazy<bool> UserCanReadContacts = new System.Lazy<bool>(() =>
				PersonPrincipal.CurrentPerson.IsContactsReader() || PersonPrincipal.CurrentPerson.IsContactManager());

			public SearchPersonsSelectResponse(SearchPersonsGrid grid, ControllerContext ctx) : base(grid, ctx) { }
			public SearchPersonsSelectResponse(CallbackModel model, SearchPersonsGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

			protected override void FormatQuery() {
				_query = @"
SELECT p.*, a.sAccount 
    " + SelectCustomColumns() + @"
FROM dbo.ftPersonSearchExtended(@Expression, NULL, 0, NULL) AS pse
    LEFT JOIN tPerson AS p ON p.iPersonId = pse.PersonId
    LEFT JOIN tPersonCust AS CPERSON ON CPERSON.liPersonId = p.iPersonId
    LEFT JOIN tAccount AS a ON a.iAccountId = p.liAccountId
    " + (UserCanReadContacts.Value ? "" : "LEFT JOIN (SELECT DISTINCT PersonId FROM #sectionSolvers) as s ON s.PersonId = p.iPersonId") + @"
WHERE p.bPersonAccountDisabled = 0
    AND p.sPerson IS NOT NULL
";

				if (!UserCanReadContacts.Value) {
					_query +=
						$@"
    AND (
        -- uživatel ze stejné organizace
        (p.liAccountId = 
            (
                SELECT tp.liAccountId
                FROM tPerson AS tp
                INNER JOIN tAccount AS ta on ta.iAccountId = tp.liAccountId and ta.dRemoved IS NULL
                WHERE tp.iPersonId = {PersonPrincipal.CurrentPersonId}
            )
        )
        -- uživatel ze stejného řešitelského týmu - hlavní řešitel (operátor)
        OR s.PersonId IS NOT NULL
        -- uživatel má SLA do služby, kde je přihlášený člen řešitelského týmu
        OR EXISTS(
            SELECT *
            FROM #slaPersons AS sp
            WHERE sp.PersonId = p.iPersonId
        )
        -- uživatel je členem skupiny žadatelů, pro které má uživatel nastavenou roli Zapisovatel požadavků (Mimořádný operátor)
        OR EXISTS(
            SELECT *
            FROM vHdSectionIrregularOperator AS iop
            INNER JOIN tRolePerson AS rp ON rp.liRolePersonRoleId = iop.RequesterRoleId AND rp.liRolePersonPersonId = p.iPersonId
            WHERE iop.PersonId = {PersonPrincipal.CurrentPersonId}
        )
    )
";
				}
				_whereParameters.Add("Expression", ((SearchPersonsGrid)_grid).Expression, DbType.String);
			}

			protected override void WrapQuery() {
				base.WrapQuery();
				WrapQueryWithTempTable();
			}

			protected override void WrapQueryForPossibleValues() {
				base.WrapQueryForPossibleValues();
				WrapQueryWithTempTable();
			}

			private void WrapQueryWithTempTable() {
				if (UserCanReadContacts.Value) return;

				string header = $@"
CREATE TABLE #sectionSolvers (SectionId int, PersonId int)
CREATE TABLE #slaPersons (PersonId int INDEX IDX_PersonId CLUSTERED)

INSERT INTO #sectionSolvers (SectionId, PersonId)
    SELECT r2.HdSectionId, r2.PersonId
    FROM HdSectionOperator AS r1
    INNER JOIN HdSectionOperator AS r2 ON r2.HdSectionId = r1.HdSectionId
    WHERE r1.PersonId = {PersonPrincipal.CurrentPersonId}

    UNION

    SELECT r2.HdSectionId, r2.PersonId
    FROM HdSectionSolver AS r1
    INNER JOIN HdSectionSolver AS r2 ON r2.HdSectionId = r1.HdSectionId
    WHERE r1.PersonId = {PersonPrincipal.CurrentPersonId}

    UNION

    SELECT r2.HdSectionId, r2.PersonId
    FROM HdSectionManager AS r1
    INNER JOIN HdSectionManager AS r2 ON r2.HdSectionId = r1.HdSectionId
    WHERE r1.PersonId = {PersonPrincipal.CurrentPersonId}

INSERT INTO #slaPersons (PersonId)
    SELECT DISTINCT sla.liSlaAccessPersonId
    FROM vSlaAccess AS sla
    INNER JOIN #sectionSolvers AS s ON s.SectionId = sla.liSlaAccessHdSectionId
";

				_query = header + _query;
			}
		}
	}
}

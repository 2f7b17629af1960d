/*
 * Defines the grid of email signatures the current user may pick from, its query, and a thin model
 * that wraps it. Unlike the delegate grid, these constructors load the saved layout state
 * immediately. The initial load and "select" callbacks both produce a `PersonSignatureResponse`.
 * That response picks one of two queries depending on whether the user is only a requester. Each
 * row carries a localized label in `emailType` that says whether the signature is personal or a
 * group signature.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class PersonSignatureModel
    {
        public PersonSignatureGrid Grid { get; set; }

		public PersonSignatureModel()
		{
            // The grid loads its state in its own constructor, so the model needs no further
            // setup.
            Grid = new PersonSignatureGrid();
		}
    }

	public class PersonSignatureGrid : WebGrid
	{
		/// <summary>
		/// Profile key under which this grid's layout state is stored.
		/// </summary>
		public const string PROFILE_NAME = "Console\\PersonSignatureList";

		public PersonSignatureGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
		{
			AllowHighlight = true;
			ShowViews = false;
			DeclareColumns();
			// State is loaded here after the columns are declared.
			LoadState();
		}

		public PersonSignatureGrid() : base(PROFILE_NAME)
		{
			AllowHighlight = true;
			ShowViews = false;
			DeclareColumns();
			LoadState();
		}

		public override bool EmptyInitialSelect() { return true; }

		#region default grid ovládací prvky
		public override void LoadDefaultState()
        {
            // The layout from the default profile takes precedence; the literal below is a
            // fallback used only when that returns null.
            string sDefaultGridState = this.LoadDefaultStateFromDefaultProfile();
            if (sDefaultGridState == null)
            {
                sDefaultGridState = "#cpp:<State><GridCtrl TreeVisible=/q0/q TreeWidth=/q0/q AutoRefresh=/q0/q AutoRefreshPeriod=/q0/q FindFlags=/q0/q><View View=/qPodpisy/q ViewTemplateId=/q-1/q Filter=/q0/q Selected=/q1/q><Column ColumnId=/q0/q Visible=/q1/q Width=/q100/q SortOrder=/q-1/q //><Column ColumnId=/q1/q Visible=/q1/q Width=/q100/q SortOrder=/q-1/q //><Column ColumnId=/q2/q Visible=/q1/q Width=/q100/q SortOrder=/q-1/q //><Column ColumnId=/q-1/q Visible=/q0/q Width=/q0/q //><//View><//GridCtrl><//State>;";
            }

            // The raw state text goes through `GetStateString` before it is applied.
            LoadState(GetStateString(sDefaultGridState), null);
        }

        public override void DeclareColumns()
        {
            AddColumn(
                Localization.Name,
                "sEmailSignature",
                SqlDbType.NVarChar, 
                null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, 
                false);

            AddColumn(
                Localization.EmailSignature,
                "mEmailSignatureText", 
                SqlDbType.NVarChar,
                null, 
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, 
                false);

            AddColumn(
                Localization.EmailSignatureType,
                "emailType",
                SqlDbType.NVarChar,
                null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft,
                false);

            // The signature id is fetched with each row but added as a data column rather than a
            // displayed one.
            AddDataColumn("iEmailSignatureId", true);
            AddCheckboxColumn();
        }
		#endregion

		#region vychozi nastaveni
		public override string DefaultSortExpression()
		{
			// Rows are ordered by signature name, ascending, unless another sort is chosen.
			return "sEmailSignature asc";
		}
		#endregion

		/** Přidávání speciálních poli do JSon výsledku. Voláno v každém řádku */
		public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
		{
			// No extra per-cell data; every column uses the base behaviour.
			return base.CustomViewParameters(dbColumn, rowData, ctx);
		}

		#region zpracování volaný funkcí z JS

		public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
		{
			// The initial load runs the query synchronously and returns the filled response.
			PersonSignatureResponse resp = new PersonSignatureResponse(this, ctx);
			resp.Execute();
			return resp;
		}


		public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
		{
			return new PersonSignatureResponse(model, this, ctx);
		}


		//async
		public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
		{
			// Stays null for any callback other than "select", so such callbacks return null.
			CallbackResponse resp = null;


			// zavola se jen, kdyz je callback telem requestu na tuto response
			if (model == null)
				return null;

			// select nema definovanou metodu, vyse zminena funkce vraci implicitne SelectCallbackResponse        
			if (model.callback == "select")
			{
				// A "select" callback builds a response from the posted model and runs its query
				// asynchronously.
				resp = new PersonSignatureResponse(model, this, ctx);
				await resp.ExecuteAsync();
			}
			return resp;

		}

		#endregion
	}

	public class PersonSignatureResponse : SelectCallbackResponse
	{
		public PersonSignatureResponse(PersonSignatureGrid grid, ControllerContext ctx) : base(grid, ctx)
		{ }

		public PersonSignatureResponse(CallbackModel model, PersonSignatureGrid grid, ControllerContext ctx)
			: base(model, grid, ctx)
		{ }

        protected override void FormatQuery()
        {
            // Users who are only requesters see just their own signatures; everyone else also sees
            // group signatures.
            if(PersonPrincipal.CurrentPerson.IsOnlyRequester())
            {
                // Every row is the current user's own signature, so `emailType` is always the
                // personal label.
                _query = @"
select iEmailSignatureId,sEmailSignature,mEmailSignatureText,liEmailSignaturePersonId, @typePersonal emailType
from tEmailSignature
where liEmailSignaturePersonId = @currentUserId";
                _whereParameters.Add("currentUserId", PersonPrincipal.Current.LocalIdentity.Details.iPersonId, DbType.Int32);
                _whereParameters.Add("typePersonal", Localization.Personal, DbType.String);
            }
            else
            {
                // AND binds tighter than OR here, so the section filter applies only to signatures
                // with no owner. The user's own signatures are returned whatever their sections.
                // An ownerless signature is returned when it has no section link (`HdSectionId` is
                // NULL from the LEFT JOIN), or when it is linked to a section the user holds
                // rights in. Those rights can be direct or through a role, and count when any of
                // the four right columns is not NULL. DISTINCT collapses the repeated rows the
                // join yields for a signature linked to several sections.
                _query = @"
SELECT DISTINCT iEmailSignatureId,sEmailSignature,mEmailSignatureText,liEmailSignaturePersonId,
CASE WHEN liEmailSignaturePersonId IS NULL THEN @typeGroup ELSE @typePersonal END emailType
FROM tEmailSignature
LEFT JOIN EmailSignatureHdSection ON iEmailSignatureId = EmailSignatureId
WHERE liEmailSignaturePersonId = @currentUserId OR liEmailSignaturePersonId IS NULL
AND (HdSectionId IS NULL OR HdSectionId IN (
SELECT DISTINCT tbl.liHdSectionRightsHdSectionId FROM(
SELECT 
hdsr.liHdSectionRightsHdSectionId
			FROM tHdSectionRights AS hdsr
			INNER JOIN tHdSection hds ON hds.iHdSectionId=hdsr.liHdSectionRightsHdSectionId 
			WHERE hds.dHdSectionRemoved IS NULL AND hdsr.liHdSectionRightsPersonId= @currentUserId
			AND (hdsr.bHdSectionRightsSolver IS NOT NULL OR hdsr.bHdSectionRightsOperator IS NOT NULL OR hdsr.bHdSectionRightsManager IS NOT NULL OR hdsr.ExceptionalSolver IS NOT NULL)
            UNION ALL 
			SELECT 
hdsr.liHdSectionRightsHdSectionId
			FROM tHdSectionRights hdsr 
			INNER JOIN tHdSection hds ON hds.iHdSectionId = hdsr.liHdSectionRightsHdSectionId 
			INNER JOIN tRole ro ON ro.iRoleId = hdsr.liHdSectionRightsRoleId  
			INNER JOIN tRole rr ON rr.iRoleId=hdsr.RequesterRoleId 
			WHERE hds.dHdSectionRemoved IS NULL AND hdsr.liHdSectionRightsRoleId IN (SELECT DISTINCT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @currentUserId)
			AND (hdsr.bHdSectionRightsSolver IS NOT NULL OR hdsr.bHdSectionRightsOperator IS NOT NULL OR hdsr.bHdSectionRightsManager IS NOT NULL OR hdsr.ExceptionalSolver IS NOT NULL)
) tbl))";
                // The same id is used in the owner test and in both rights subqueries.
                _whereParameters.Add("currentUserId", PersonPrincipal.Current.LocalIdentity.Details.iPersonId, DbType.Int32);
                // The localized labels are bound as parameters so the query can return display
                // text in `emailType`.
                _whereParameters.Add("typeGroup", Localization.GroupAdj, DbType.String);
                _whereParameters.Add("typePersonal", Localization.Personal, DbType.String);
            }
        }

	}
}

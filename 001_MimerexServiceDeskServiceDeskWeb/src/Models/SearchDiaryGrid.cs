/*
 * Searches diary activities for tickets. SearchDiaryGrid stores the expression, declares its
 * columns and sets its view options. SearchDiarySelectResponse lets the base DiarySelectResponse
 * build the query, then replaces the [$vAct_joins$] marker in it. When full-text search is enabled
 * for the current person, the marker becomes a UNION of three row sources. These are activities,
 * activities joined to their documents, and ticket approval items shaped as activity rows, each
 * filtered by a condition from SqlHelpers.FTSBuildCondition. Otherwise the marker becomes the vAct
 * view and this override adds no filter of its own.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Diary;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models {
	public class SearchDiaryGrid : DiaryGrid {
		public const string SEARCH_PROFILE_NAME = "Console\\HdTicketListCtrl_Act_Search";
		public string Expression { get; set; }

		/// <summary>
		/// Only this constructor sets the tile, relation-browsing, unread-count and compact-mode
		/// options; the dictionary constructor leaves them as the base and loaded state give them.
		/// </summary>
		public SearchDiaryGrid(string expression) : base(SEARCH_PROFILE_NAME) {
			Expression = expression;
			DeclareColumns();
			DisplayOptions.TilesOpenDetail = true;
			ViewOptions.AllowRelationsBrowsing = false;
			ViewOptions.AllowedUnreadTicketsCount = 0;
			AllowCompactMode = false;
		}

		public SearchDiaryGrid(Dictionary<string, string> additionalData) : base(additionalData, SEARCH_PROFILE_NAME) {
			// The indexer requires the "expression" key, and a missing key throws
			// KeyNotFoundException.
			Expression = additionalData["expression"];
			DeclareColumns();
		}

		public override void LoadDefaultState() {
			// The default profile's stored state wins, and the localized resource is used only
			// when that returns null.
			var loadedState = LoadDefaultStateFromDefaultProfile() ?? Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.SearchDiaryGrid_DefaultState;
			LoadState(GetStateString(loadedState), null);
		}

		public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx) {
			CallbackResponse resp = null;
			// A null model, or any callback other than "select", returns null.
			if(model == null) return null;
			if (model.callback == "select") {
				resp = new SearchDiarySelectResponse(model, this, ctx);
				await resp.ExecuteAsync();
			}
			return resp;
		}

		public override SelectCallbackResponse InitialSelect(ControllerContext ctx) {
			SearchDiarySelectResponse sel = new SearchDiarySelectResponse(this, ctx);
			// The expression is added after Execute, so it only travels with the response.
			sel.Execute();
			sel.AdditionalParameters["expression"] = Expression;
			return sel;
		}


		public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx) {
			return new SearchDiarySelectResponse(model, this, ctx);
		}
	}

	#region callback

	public class SearchDiarySelectResponse : DiaryGrid.DiarySelectResponse {
		public SearchDiarySelectResponse(SearchDiaryGrid grid, ControllerContext ctx) : base(grid, ctx) { }

		public SearchDiarySelectResponse(CallbackModel model, SearchDiaryGrid grid, ControllerContext ctx)
			: base(model, grid, ctx) { }

		protected override void FormatQuery() {
			// The @...Condition tokens are text markers replaced by string Replace below, not SQL
			// parameters. The third SELECT must keep the same column count and order as the first
			// two for UNION to work. Its person is CanceledPersonId when the item result id is 5,
			// and liHdTicketApprovalItemPersonId otherwise. The UNION result is aliased A for the
			// outer query.
			string unionQuery = @"(
SELECT 
	iActId, liActKindId, dAct, sAct, mActNotice, liActFromPersonId, liActToPersonId, liActHdTicketId, sActFrom, sActFromEmail, sActFromPhone, mActFromContact, sActFromMobile, sActFromOffice, sActFromDepartment, 
	sActFromWorkPosition, sActFromCompany, sActTo, sActToEmail, nActWorkHours, dActRemoved, sActCc, sActAutoSubmitted, sActMessageId, sActXSpamLevel, sActXSpamStatus, nActTravelHours, nActTravelKm,
	bNoCharge, NULL liActHdTicketApprovalItemId, bWaitingForUser, CreatedByPersonId, NULL TicketChangeId, ActOperationId, NULL AS HdTicketApprovalId, NULL AS RelationId, NULL AS SlaAlertId,
	NULL AS ActLocaleId, NULL AS TicketNodeId, UserRead
FROM tAct WITH (NOLOCK)
	WHERE (@tActCondition)

UNION

SELECT 
	iActId, liActKindId, dAct, sAct, mActNotice, liActFromPersonId, liActToPersonId, liActHdTicketId, sActFrom, sActFromEmail, sActFromPhone, mActFromContact, sActFromMobile, sActFromOffice, sActFromDepartment, 
	sActFromWorkPosition, sActFromCompany, sActTo, sActToEmail, nActWorkHours, dActRemoved, sActCc, sActAutoSubmitted, sActMessageId, sActXSpamLevel, sActXSpamStatus, nActTravelHours, nActTravelKm,
	bNoCharge, NULL liActHdTicketApprovalItemId, bWaitingForUser, A.CreatedByPersonId, NULL TicketChangeId, ActOperationId, NULL AS HdTicketApprovalId, NULL AS RelationId, NULL AS SlaAlertId,
	NULL AS ActLocaleId, NULL as TicketNodeId, UserRead
FROM tAct A WITH (NOLOCK)
LEFT JOIN tDocument D WITH (NOLOCK) on A.iActId = D.liDocumentActId 
	WHERE (@tDocumentCondition)

UNION

SELECT 
	NULL, 9, dHdTicketApprovalItem, header.String + ': ' + LocalizedResult, mHdTicketApprovalItemNotes, 
	p.iPersonId, NULL, liHdTicketApprovalHdTicketId, sPerson, sPersonEmail, 
	sPersonPhone, mPersonContact, sPersonMobile, sPersonOffice, sPersonDepartment, sPersonWorkPosition, a.sAccount, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, '1', 
	iHdTicketApprovalItemId, NULL, NULL, NULL, 13, NULL, NULL, NULL, ApprovalItemResultLocaleId AS ActLocaleId, NULL as TicketNodeId, '0'
FROM tHdTicketApprovalItem WITH (NOLOCK) 
JOIN vHdTicketApprovalItemResultLoc WITH (NOLOCK) ON iHdTicketApprovalItemResultId = liHdTicketApprovalItemHdTicketApprovalItemResultId AND ApprovalItemResultLocaleId = @iLocaleId
JOIN tHdTicketApproval WITH (NOLOCK) ON iHdTicketApprovalId = liHdTicketApprovalItemHdTicketApprovalId 
JOIN tPerson p WITH (NOLOCK) ON p.iPersonId = (CASE WHEN iHdTicketApprovalItemResultId = 5 THEN CanceledPersonId ELSE liHdTicketApprovalItemPersonId END) 
JOIN StringLoc header WITH (NOLOCK) ON header.StringId = 65 AND header.LocaleId = @iLocaleId
LEFT JOIN tAccount a WITH (NOLOCK) ON a.iAccountId = p.liAccountId
	WHERE dHdTicketApprovalItem IS NOT NULL AND (@TicketApprovalItemCondition)) A";
			// The edits below act on _query after the base builds it, so the base query must
			// contain the [$vAct_joins$] marker.
			base.FormatQuery();
			if (PersonPrincipal.CurrentPerson.GetCachedFTSEnabled()) {
				// A null expression is searched as an empty string.
				string adaptedExpression = ((SearchDiaryGrid)_grid).Expression ?? "";

				var actColumns = new string[] { "sAct", "mActNotice", "sActFrom", "sActFromEmail", "sActTo", "sActToEmail" };
				var documentColumns = new string[] { "sDocument", "OcrText" };
				var ticketApprovalItemColumns = new string[] { "mHdTicketApprovalItemNotes" };

				// The same expression yields three conditions, each over the columns of its own
				// source: activity text, document name and OCR text, or approval-item notes.
				var condition = SqlHelpers.FTSBuildCondition(adaptedExpression, actColumns, null);
				unionQuery = unionQuery.Replace("@tActCondition", condition);
				condition = SqlHelpers.FTSBuildCondition(adaptedExpression, documentColumns, null);
				unionQuery = unionQuery.Replace("@tDocumentCondition", condition);
				condition = SqlHelpers.FTSBuildCondition(adaptedExpression, ticketApprovalItemColumns, null);
				unionQuery = unionQuery.Replace("@TicketApprovalItemCondition", condition);

				this._query = this._query.Replace("[$vAct_joins$]", unionQuery);
				this._archiveFromModel = 0;
			} else {
				// Without full-text search, the placeholder falls back to the vAct view.
				this._query = this._query.Replace("[$vAct_joins$]", "vAct AS A WITH (NOLOCK)");
			}
		}
	}

	#endregion
}

/*
 * Searches tickets in search view mode. SearchTicketsSelectResponse supplies both the filter text,
 * through GetAdditionalFilters, and its parameters, through FormatQuery. Both check the current
 * person's cached full-text flag, so the fragment and its parameters always come from the same
 * branch. Besides "select", the grid handles "refreshRowOnly" to reload a single row.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models {
	public class SearchTicketsGrid : TicketsGrid {
		public const string PROFILE_NAME = "Console\\HdTicketListCtrl_Search";
		public string Expression { get; set; }
		/// <summary>
		/// Paired with the "refreshRowOnly" callback handled below.
		/// </summary>
		public override bool RefreshRowSupported { get { return true; } }

		public SearchTicketsGrid(string expression) : base(PROFILE_NAME) {
			Expression = expression;
			Mode = ViewMode.mSearch;
			ViewOptions.AllowedUnreadTicketsCount = 0;
			DeclareColumns();
		}

		public SearchTicketsGrid(Dictionary<string, string> additionalData)
			: base(additionalData, PROFILE_NAME) {
			// The indexer requires the "expression" key, and a missing key throws
			// KeyNotFoundException.
			Expression = additionalData["expression"];
			Mode = ViewMode.mSearch;
			ViewOptions.AllowedUnreadTicketsCount = 0;
			DeclareColumns();
		}

		public override void LoadDefaultState() {
			// The stored profile state is preferred, and the localized resource is used only if
			// that is null.
			string loadedState = LoadDefaultStateFromDefaultProfile() ?? Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.SearchTicketsGrid;
			LoadState(GetStateString(loadedState), null);
		}

		public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx) {
			CallbackResponse resp = null;
			if (model == null) return null;
			// Unknown callbacks and a null model leave the response null.
			switch (model.callback) {
				case "select":
					resp = new SearchTicketsSelectResponse(model, this, ctx);
					await resp.ExecuteAsync();
					break;
				case "refreshRowOnly":
					resp = new RefreshRowOnlyCallbackResponse(model, this, ctx);
					await resp.ExecuteAsync();
					break;
			}

			return resp;
		}

		public override SelectCallbackResponse InitialSelect(ControllerContext ctx) {
			SearchTicketsSelectResponse sel = new SearchTicketsSelectResponse(this, ctx);
			sel.Execute();
			// Added after Execute, so it only travels with the response.
			sel.AdditionalParameters["expression"] = Expression;
			return sel;
		}

		public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx) {
			return new SearchTicketsSelectResponse(model, this, ctx);
		}
	}

	#region callback

	public class SearchTicketsSelectResponse : TicketsGrid.TicketsSelectResponse {
		protected override string GetAdditionalFilters() {
			if(PersonPrincipal.CurrentPerson.GetCachedFTSEnabled()) {
				// A ticket matches if its text hits the full-text condition, if its id equals the
				// expression parsed as an integer, or if the first alternate message tag found
				// equals some section's prefix plus the expression plus its suffix. @condition is
				// replaced as text in FormatQueryFTS, not bound.
				return @"AND (
                    HDT.iHdTicketId IN (
                        SELECT iHdTicketId FROM tHdTicket WHERE (@condition)
                        UNION 
                        SELECT iHdTicketId FROM tHdTicket WHERE (iHdTicketId = @expressionInt)
                    )
                    OR HDT.iHdTicketId = 
                        (SELECT TOP 1 AltTag.liHdTicketAltMessageTagHdTicketId 
                            from tHdTicketAltMessageTag AltTag
                            JOIN (
                                SELECT sHdSectionMessageTagPrefix+@expression+sHdSectionMessageTagSuffix AS altMessageTag from tHdSection
                            ) altMessage ON AltTag.sHdTicketAltMessageTag = altMessage.altMessageTag
                        )
                    )";
			} else {
				// The id is compared with LIKE against the cleaned expression, and the pattern in
				// @condition runs under Latin1_General_CI_AI, so case and accents are ignored.
				return @"AND (
                    (HDT.iHdTicketId LIKE @expression) 
                    OR (HDT.FullTextSearch LIKE @condition collate Latin1_General_CI_AI) 
                    OR (HDT.iHdTicketId IN (
                            select AltTag.liHdTicketAltMessageTagHdTicketId from
                            tHdTicketAltMessageTag AltTag
                            cross join tHdSection
                            WHERE AltTag.sHdTicketAltMessageTag = sHdSectionMessageTagPrefix + @expression + sHdSectionMessageTagSuffix
                            )
                        )
                    )";
			}
		}

		public SearchTicketsSelectResponse(SearchTicketsGrid grid, ControllerContext ctx) : base(grid, ctx) { }
		public SearchTicketsSelectResponse(CallbackModel model, SearchTicketsGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

		protected void FormatQueryFTS() {
			base.FormatQuery();
			string adaptedExpression = ((SearchTicketsGrid)_grid).Expression ?? "";
			var condition = SqlHelpers.FTSBuildCondition(adaptedExpression, new string[] { "FullTextSearch" }, null);
			int? expressionInt = null;
			try {
				// On a parse failure expressionInt stays null. For example, "1234" binds 1234,
				// while "abc 12" binds NULL, and "iHdTicketId = NULL" then matches nothing.
				expressionInt = int.Parse(adaptedExpression);
			} catch { }

			_query = _query.Replace("@condition", condition);
			_whereParameters.Add("expression", adaptedExpression, DbType.String);
			_whereParameters.Add("expressionInt", expressionInt, DbType.Int32);
		}

		protected override void FormatQuery() {
			if(PersonPrincipal.CurrentPerson.GetCachedFTSEnabled()) {
				FormatQueryFTS();
				// Set only on the full-text path.
				TopSelectOverride = int.MaxValue;
			} else {
				base.FormatQuery();
				var expression = ((SearchTicketsGrid)_grid).Expression ?? "";
				// Quotes and asterisks become spaces, and the spaces become % wildcards. For
				// example, ab "cd" becomes "ab  cd ", then ab%%cd%, and finally the pattern
				// %ab%%cd%%.
				var replaceChars = new List<string>() { "\"", "'", "*" };
				foreach (string char_ in replaceChars) {
					expression = expression.Replace(char_, " ");
				}
				string columnCondition = "%";
				string expressionNoSpace = expression.Replace(" ", "%");
				// Expression is never null after the ?? above, so the pattern is always built; an
				// empty search gives "%%".
				if (expression != null) {
					columnCondition = "%" + expressionNoSpace.ToLower() + "%";
				}

				// @expression keeps the cleaned text with its original case, while @condition
				// holds the lower-cased wildcard pattern.
				_whereParameters.Add("expression", expression, DbType.String);
				_whereParameters.Add("condition", columnCondition, DbType.String);
			}
		}
	}

	#endregion
}

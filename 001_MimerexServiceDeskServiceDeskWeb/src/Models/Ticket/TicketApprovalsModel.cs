/*
 * Shows a ticket's approval items in a web grid. TicketApprovalsModel pairs the ticket details
 * with a TicketApprovalsGrid built for the same ticket id. The grid declares visible and hidden
 * columns, and its nested select response builds the SQL query, filtered by the @ticketId
 * parameter. CustomViewParameters turns each row's hidden and visible values into per-cell view
 * parameters: the schema/item label, the state icon, and links to act notes. InitialSelect stores
 * the ticket id under the "ticketId" key, the same key the dictionary constructor parses.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Castle.Core.Internal;
using System.Collections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using System.Web;
using Mimerex.Context;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket
{
	#region TicketApprovalsModel
	public class TicketApprovalsModel
	{
		public TicketApprovalsGrid Grid { get; private set; }
		public TicketDetailsModel Ticket { get; set; }


		/// <summary>
		/// The model must not be null, since its iHdTicketId is read at once. The grid constructor
		/// declares the columns before LoadState runs, so any saved state is applied to columns
		/// that already exist.
		/// </summary>
		public TicketApprovalsModel(TicketDetailsModel model)
		{
			Ticket = model;
			Grid = new TicketApprovalsGrid(model.iHdTicketId);
			Grid.LoadState();
		}
	}
	#endregion

	#region TicketApprovalsGrid
	public class TicketApprovalsGrid : WebGrid
	{
		public const string PROFILE_NAME = "WebApp\\TicketApprovalsGrid";
		public int TicketId { get; set; }
		/// <summary>
		/// Each member except CheckBoxSelect has the same name as a column alias in the select
		/// query. Renaming a member without the alias breaks the link between column and data.
		/// </summary>
		public enum ColumnIds
		{
			CheckBoxSelect,
			TicketStateIcon,
            ApproversList,
			ApproverMessage,
            ApprovalSchemaAndApprovalItem,
            TicketState,
			CurrentApproval,
			ApprovalStarted,
			ApprovalEnded,
			MessageForApprover,
			ApprovalDeadline
        }

		/// <summary>
		/// The highlight and click flags are set before DeclareColumns, and the ticket id is kept
		/// so that FormatQuery can bind it later.
		/// </summary>
		public TicketApprovalsGrid(int ticketId) : base(PROFILE_NAME)
		{
			TicketId = ticketId;
			AllowHighlight = true;
			AllowClickToUrl = true;
			DeclareColumns();
		}

		/// <summary>
		/// Delegates to the int constructor. A missing "ticketId" key throws KeyNotFoundException,
		/// and a non-numeric value throws FormatException.
		/// </summary>
		public TicketApprovalsGrid(Dictionary<string, string> additionalData) : this(int.Parse(additionalData["ticketId"]))
		{ }

		public override void DeclareColumns()
		{
			// The checkbox column comes first and carries no database alias. It has no filter and
			// stays permanent.
			AddCheckboxColumn<ColumnIds>(ColumnIds.CheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
			// The state icon cell is drawn by the Fabric icon view from the parameters that
			// CustomViewParameters builds. This column is not sortable, unlike most of the others.
			AddDbColumn<ColumnIds>(Localization.State, ColumnIds.TicketStateIcon, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ApprovalItemType, ColumnIds.ApproversList, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ApproverMessage, ColumnIds.ApproverMessage, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ApprovalSchemaAndApprovalItem, ColumnIds.ApprovalSchemaAndApprovalItem, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/StringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.StateTicket, ColumnIds.TicketState, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // CurrentApproval is a bit column. The query sets it to 1 only when the ticket's
            // current ApprovalId is this approval.
            AddDbColumn<ColumnIds>(Localization.CurrentApproval, ColumnIds.CurrentApproval, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);
			// The three date columns (started, ended, deadline) all carry the sortable, descending
			// and right-aligned flags.
			AddDbColumn<ColumnIds>(Localization.ApprovalStarted, ColumnIds.ApprovalStarted, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
			AddDbColumn<ColumnIds>(Localization.ApprovalEnded, ColumnIds.ApprovalEnded, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn<ColumnIds>(Localization.MessageForApprover, ColumnIds.MessageForApprover, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ApprovalsGridDeadline, ColumnIds.ApprovalDeadline, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);

			// These data columns are not shown, but CustomViewParameters reads them by name: the
			// result id, the three authority flags, CustomApproval, and the two ids used in the
			// act links.
			AddDataColumn("ApprovalItemId", true);
            AddDataColumn("ApprovalItemResultId");
            AddDataColumn("AuthorityRequester");
            AddDataColumn("bApprovalSchemaItemAuthorityManagerOfUser");
            AddDataColumn("bApprovalSchemaItemAuthorityRootManagerOfUser");
            AddDataColumn("CustomApproval");
            AddDataColumn("MessageForApproverId");
        }

        /// <summary>
        /// Concatenating the enum gives its name, so this returns "[ApproversList] ASC", which
        /// sorts by the approvers list alias.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "[" + ColumnIds.ApproversList + "] ASC";
        }

        /// <summary>
        /// Switches on the database column name. It returns view parameters only for the schema
        /// label, the icon and the two message links, and hands every other column to the base
        /// class.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            if (dbColumn == "ApprovalSchemaAndApprovalItem")
			{
                // When the schema value is null, the label stays empty and the cell shows an empty
                // string.
                string l_sApprovalSchemaAndApprovalItem			= "";

                if (rowData["ApprovalSchemaAndApprovalItem"] != null)
                {
                    // The (int) casts work because the query turns each authority flag into 0 or 1
                    // and never leaves it null. The checks run in order, and the first true flag
                    // wins. For example, with AuthorityRequester 0 and ManagerOfUser 1, the label
                    // becomes schema + "/" + the immediate-superior text.
                    if (Convert.ToBoolean((int)rowData["AuthorityRequester"]))
                    {
                        // schvalovani zadatelem
                        l_sApprovalSchemaAndApprovalItem			= (string)rowData["ApprovalSchemaAndApprovalItem"] + "/" + Localization.Requester;
                    }
                    else if (Convert.ToBoolean((int)rowData["bApprovalSchemaItemAuthorityManagerOfUser"]))
                    {
                        // schvalovani vedoucim zakazniku (nadrizeny zadatele)
                        l_sApprovalSchemaAndApprovalItem			= (string)rowData["ApprovalSchemaAndApprovalItem"] + "/" + Localization.ImmediateSuperiorOfRequester;
                    }
                    else if (Convert.ToBoolean((int)rowData["bApprovalSchemaItemAuthorityRootManagerOfUser"]))
                    {
                        // schvalovani rootem / vedoucim firmy
                        l_sApprovalSchemaAndApprovalItem			= (string)rowData["ApprovalSchemaAndApprovalItem"] + "/" + Localization.TopManager;
                    }
                    else if (String.IsNullOrEmpty((string)rowData["CustomApproval"]))
                    {
                        // schvalovani skupinou
                        l_sApprovalSchemaAndApprovalItem			= (string)rowData["ApprovalSchemaAndApprovalItem"] + "/" + Localization.Group;
                    }
                    else
                    {
                        // schvalovani vlastni
                        l_sApprovalSchemaAndApprovalItem			= (string)rowData["ApprovalSchemaAndApprovalItem"] + "/" + (string)rowData["CustomApproval"];
                    }
                }
                // The string cell view reads the composed label from the "value" key.
                return new Dictionary<string, object>
                {
                    {"value",l_sApprovalSchemaAndApprovalItem }
                };
            }
            else if (dbColumn == "TicketStateIcon")
            {
                Dictionary<string, object> parameters       = new Dictionary<string, object>();
                List<Tuple<string, string, string>> l_icons = new List<Tuple<string, string, string>>();

                // Result ids 1 to 5 each add one tuple of icon name, CSS colour class and
                // localized tooltip text. Any other id leaves the list empty, so no icon is drawn.
                // The query's TicketStateIcon CASE uses the same five localized texts.
                switch (Convert.ToInt32(rowData["ApprovalItemResultId"]))
                {
                    case 1:
                        {
                            l_icons.Add(new Tuple<string, string, string>("Unknown", "icon-color-blue", Localization.WaitingForApprove));
                            break;
                        }
                    case 2:
                        {
                            l_icons.Add(new Tuple<string, string, string>("CompletedSolid", "icon-color-green", Localization.Approved));
                            break;
                        }
                    case 3:
                        {
                            l_icons.Add(new Tuple<string, string, string>("StatusErrorFull", "icon-color-red", Localization.Rejected));
                            break;
                        }
                    case 4:
                        {
                            l_icons.Add(new Tuple<string, string, string>("Recent", "icon-color-red", Localization.Expired));
                            break;
                        }
                    case 5:
                        {
                            l_icons.Add(new Tuple<string, string, string>("ErrorBadge", "icon-color-red", Localization.Canceled));
                            break;
                        }
                }

                // Only one icon is allowed per cell, and the text is shown next to it.
                parameters.Add("showText", true);
                parameters.Add("icons", l_icons);
                parameters.Add("maxImagesCount", 1);
                return parameters;
            }
            else
			{
                // Both links open the Index action of the Act controller. type 3 opens the
                // item's own notes by approval item id, and type 1 opens the message act by
                // its act id.
                var l_urlHelper = new UrlHelper(ctx.RequestContext);

                if (dbColumn == "ApproverMessage")
                {
                    // When there is no note, an empty dictionary is returned, so the link cell
                    // gets no text, title or url. The fixed Event label is the link text, and the
                    // full note goes into the title.
                    if (rowData["ApproverMessage"] != null)
                    {
                        return new Dictionary<string, object>
                        {
                            { "text", Localization.Event},
                            { "title", (string)rowData["ApproverMessage"]},
                            { "url", l_urlHelper.DefaultAction("Index", "Act", new { id = (int)rowData["ApprovalItemId"], type = 3 }) }
                        };
                    }
                    else
                    {
                        return new Dictionary<string, object>();
                    }
                }
                else if (dbColumn == "MessageForApprover")
                {
                    // Same pattern as ApproverMessage. Here the link uses MessageForApproverId,
                    // which the (int) cast requires to be non-null whenever the message text is
                    // present.
                    if (rowData["MessageForApprover"] != null)
                    {
                        return new Dictionary<string, object>
                        {
                            { "text", Localization.Event},
                            { "title", (string)rowData["MessageForApprover"]},
                            { "url", l_urlHelper.DefaultAction("Index", "Act", new { id = (int)rowData["MessageForApproverId"], type = 1 }) }
                        };
                    }
                    else
                    {
                        return new Dictionary<string, object>();
                    }
                }
                else
                {
                    // Every remaining column gets the base class's default parameters.
                    return base.CustomViewParameters(dbColumn, rowData, ctx);
                }
            }
        }

		public override bool EmptyInitialSelect()
		{
			return true;
		}

		/// <summary>
		/// A null model returns null. Only the "select" callback is handled, so any other callback
		/// name also returns a null response.
		/// </summary>
		public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
		{
			CallbackResponse resp = null;

			if (model == null)
			{
				return null;
			}

			if (model.callback == "select")
			{
				resp = new TicketApprovalsSelectResponse(model, this, ctx);
				await resp.ExecuteAsync();
			}

			return resp;
		}

		/// <summary>
		/// Runs synchronously, unlike the async callback path. It stores the ticket id as a string
		/// so that the dictionary constructor can rebuild the grid for later callbacks.
		/// </summary>
		public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
		{
			TicketApprovalsSelectResponse resp = new TicketApprovalsSelectResponse(this, ctx);
			resp.Execute();
			resp.AdditionalParameters["ticketId"] = TicketId.ToString();
			return resp;
		}

		/// <summary>
		/// Returns the response without executing it. The caller is left to run it.
		/// </summary>
		public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
		{
			return new TicketApprovalsSelectResponse(model, this, ctx);
		}

		/// <summary>
		/// The default column state comes from a localized resource string, not from stored user
		/// state.
		/// </summary>
		public override void LoadDefaultState()
		{
			LoadState(GetStateString(Localization.TicketApprovals_StateString));
		}

		/// <summary>
		/// Holds the grid's query. Both constructors pass straight to the base select response,
		/// which later calls FormatQuery.
		/// </summary>
		public class TicketApprovalsSelectResponse : SelectCallbackResponse
		{
			public TicketApprovalsSelectResponse(TicketApprovalsGrid grid, ControllerContext ctx) : base(grid, ctx)
			{ }

			public TicketApprovalsSelectResponse(CallbackModel model, TicketApprovalsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
			{ }

			/// <summary>
			/// Doubles single quotes so that a localized text can sit inside an N'...' literal. For
			/// example, it's becomes it''s. Null stays null.
			/// </summary>
			private static string SqlText(string text)
			{
				return text == null ? null : text.Replace("'", "''");
			}

			/// <summary>
			/// In the approvers subquery, FOR XML PATH('') joins the rows into one string. When the
			/// item already has an assigned person, the WHERE clause keeps only that person from
			/// ftApprovers. Otherwise all approvers are listed.
			/// </summary>
			protected override void FormatQuery()
			{
				// The localized strings are inlined as literals, while the ticket id goes in as
				// the @ticketId parameter. Because tAct is joined with a LEFT JOIN, approval
				// items without a message act are kept. CurrentApproval is 1 when the ticket's
				// current ApprovalId points at this approval. For open items (no end date), the
				// approvers list is built from ftApprovers, with delegate or out-of-office notes
				// added. STUFF(...,1,2,'') removes the leading ", ". For finished items, the list
				// shows the deciding person and, if present, the deputy.
				_query =
@"
                SELECT AI.iHdTicketApprovalItemId as ApprovalItemId, 
                CASE 
	                WHEN AI.liHdTicketApprovalItemHdTicketApprovalItemResultId = 1 THEN 
	                N'" + SqlText(Localization.WaitingForApprove) + @"' 
	                WHEN AI.liHdTicketApprovalItemHdTicketApprovalItemResultId = 2 THEN 
	                N'" + SqlText(Localization.Approved) + @"' 
	                WHEN AI.liHdTicketApprovalItemHdTicketApprovalItemResultId = 3 THEN 
	                N'" + SqlText(Localization.Rejected) + @"' 
	                WHEN AI.liHdTicketApprovalItemHdTicketApprovalItemResultId = 4 THEN 
	                N'" + SqlText(Localization.Expired) + @"' 
	                WHEN AI.liHdTicketApprovalItemHdTicketApprovalItemResultId = 5 THEN 
	                N'" + SqlText(Localization.Canceled) + @"' 
                END as TicketStateIcon,
                AI.mHdTicketApprovalItemNotes as ApproverMessage,
                CAST(CASE WHEN AI.liHdTicketApprovalItemApprovalSchemaItemId is not null THEN (TAS.sApprovalSchema) ELSE NULL END AS nvarchar) as ApprovalSchemaAndApprovalItem, 
                CAST(CASE WHEN TA.iHdTicketApprovalId = TT.ApprovalId THEN 1 ELSE 0 END AS bit) as CurrentApproval,
                AI.Started as ApprovalStarted,
                AI.dHdTicketApprovalItem as ApprovalEnded,
                TS.TicketState,
                AI.liHdTicketApprovalItemHdTicketApprovalItemResultId as ApprovalItemResultId,
                CASE WHEN TSI.AuthorityRequester IS NULL THEN 0
	                 WHEN TSI.AuthorityRequester = 1 THEN 1
	                 ELSE 0
                END as AuthorityRequester, 
                CASE WHEN TSI.bApprovalSchemaItemAuthorityManagerOfUser IS NULL THEN 0
	                 WHEN TSI.bApprovalSchemaItemAuthorityManagerOfUser = 1 THEN 1
	                 ELSE 0
                END as bApprovalSchemaItemAuthorityManagerOfUser,
                CASE WHEN TSI.bApprovalSchemaItemAuthorityRootManagerOfUser IS NULL THEN 0
	                 WHEN TSI.bApprovalSchemaItemAuthorityRootManagerOfUser = 1 THEN 1
	                 ELSE 0
                END as bApprovalSchemaItemAuthorityRootManagerOfUser,
                TSI.sCustom as CustomApproval,
                CASE
                    WHEN AI.dHdTicketApprovalItem IS NULL THEN
                        (SELECT STUFF((SELECT ', ' + p.sPerson + 
                            CASE
                                WHEN p.IsOutOfOffice=1 and p.liPersonDelegatePersonId is not null THEN ' (' + N'" + SqlText(Localization.ApprovalsGridDelegate) + @"' + ': ' + delegate.sPerson + ')'   
                                WHEN p.IsOutOfOffice=1 and p.liPersonDelegatePersonId is null THEN ' (' + N'" + SqlText(Localization.ApprovalGridOutOfOffice) + @"' + ')'
                            ELSE ''
                        END
                        FROM ftApprovers(AI.iHdTicketApprovalItemId) a
                        JOIN tPerson p ON a.iPersonId = p.iPersonId
                        LEFT JOIN tPerson delegate ON p.liPersonDelegatePersonId = delegate.iPersonId  
                        WHERE AI.liHdTicketApprovalItemPersonId IS NULL OR p.iPersonId = AI.liHdTicketApprovalItemPersonId
                        FOR XML PATH('')), 1, 2, ''))
                    ELSE PER.sPerson + ISNULL(', (' + N'" + SqlText(Localization.ApprovalsGridDelegate) + @"'+ ': ' + Deputy.sPerson + ')', '')
                END AS ApproversList,
                AI.MessageForApproverActId as MessageForApproverId,
                AI.dExpiration as ApprovalDeadline,
                tAct.mActNotice as MessageForApprover
                FROM tHdTicketApproval TA 
                LEFT JOIN tHdTicket TT ON TT.ApprovalId = TA.iHdTicketApprovalId
                JOIN tHdTicketApprovalItem AI ON AI.liHdTicketApprovalItemHdTicketApprovalId = TA.iHdTicketApprovalId
                LEFT JOIN tAct ON tAct.iActId = AI.MessageForApproverActId
                LEFT JOIN tApprovalSchema TAS ON TA.liHdTicketApprovalApprovalSchemaId = TAS.iApprovalSchemaId
                LEFT JOIN tApprovalSchemaItem TSI ON AI.liHdTicketApprovalItemApprovalSchemaItemId = TSI.iApprovalSchemaItemId
                LEFT JOIN tPerson PER ON PER.iPersonId = AI.liHdTicketApprovalItemPersonId
                LEFT JOIN tPerson Deputy ON Deputy.iPersonId = AI.DeputyApproverPersonId
                LEFT JOIN tRole TR ON TR.iRoleId = TSI.liApprovalSchemaItemAuthorityRoleId
                LEFT JOIN TicketState TS ON TS.id = TA.TicketStateId
                WHERE TA.liHdTicketApprovalHdTicketId = @ticketId";

				// The cast assumes the response was built with a TicketApprovalsGrid, and both
				// constructors ensure that. Passing the id as a typed Int32 parameter keeps it out
				// of the query text.
				this._whereParameters.Add("ticketId", ((TicketApprovalsGrid)_grid).TicketId, DbType.Int32);
			}
		}
	}
	#endregion
}

/*
 * Shows the steps of one approval scheme in an admin grid. The constructors fix which scheme is
 * shown. FormatQuery in the nested select response loads that scheme's tApprovalSchemaItem rows
 * with their role name, and CustomViewParameters turns each row's authority flags into the text of
 * the ApprovalItem cell. Both the initial select and "select" callbacks build an
 * ApprovalItemsSelectResponse, which reads ApprovalSchemeId back from the grid when it writes its
 * query. The integer constructor sets the display options and loads state itself; the dictionary
 * constructor only parses the scheme id and declares columns, so the caller must call LoadState.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ApprovalSchemes
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager")]
    public class ApprovalItemsGrid : WebGrid
    {
        public const string PROFILE_NAME = "Hd\\ApprovalItemsListCtrl";
        public int ApprovalSchemeId { get; private set; }

        public ApprovalItemsGrid(int approvalSchemeId) : base(PROFILE_NAME)
        {
            ApprovalSchemeId = approvalSchemeId;
            AllowHighlight = true;
            AllowClickToUrl = true;
            ShowViews = false;
            DeclareColumns();
            LoadState();
        }

        public ApprovalItemsGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            // Falls back to 0 when the "approvalSchemeId" key is missing or does not parse. For
            // example, "abc" gives 0, so the query matches only items whose scheme id is 0. This
            // constructor skips the display flags and LoadState that the integer constructor
            // applies.
            ApprovalSchemeId = additionalData.ContainsKey("approvalSchemeId") && int.TryParse(additionalData["approvalSchemeId"], out int tmp) ? tmp : 0;

            DeclareColumns();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_ApprovalItems_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {

            // Puts the scheme id into the response's AdditionalParameters under
            // "approvalSchemeId", the same key the dictionary constructor parses.
            var resp = new ApprovalItemsSelectResponse(this, ctx)
            {
                AdditionalParameters =
                    {
                        ["approvalSchemeId"] = ApprovalSchemeId.ToString()
                    }
            };
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new ApprovalItemsSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model,
            ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
            {
                return null;
            }

            // Only "select" produces a response; any other callback name returns null.
            switch (model.callback)
            {
                case "select":
                    resp = new ApprovalItemsSelectResponse(model, this, ctx);
                    await resp.ExecuteAsync();
                    break;
                default:
                    break;
            }

            return resp;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData,
            ControllerContext ctx)
        {
            // The query returns ApprovalItem as an empty string, so the cell value is computed
            // here from the row's flags instead of being read from the database.
            if (dbColumn == nameof(ColumnIds.ApprovalItem))
            {
                return new Dictionary<string, object>()
                {
                    {"value", ConvertItemType(rowData)}
                };
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Picks one label by fixed precedence: immediate superior, then top manager, then
        /// requester, then a non-empty custom value, and otherwise the role group. For example,
        /// with all three flags false and sCustom "X", the result is the localized Custom label
        /// followed by 'X'. With Role null from the left join, the result is the Group label
        /// followed by ''.
        /// </summary>
        private string ConvertItemType(IDictionary<string, object> rowData)
        {
            // A value that is not a bool, such as a database null, counts as false. These keys are
            // present in the row because DeclareColumns registers them as data columns.
            bool managerOfUser = rowData["bApprovalSchemaItemAuthorityManagerOfUser"] as bool? ?? false;
            bool rootManagerOfUser = rowData["bApprovalSchemaItemAuthorityRootManagerOfUser"] as bool? ?? false;
            bool requester = rowData["AuthorityRequester"] as bool? ?? false;
            string custom = rowData["sCustom"] as string ?? string.Empty;
            string role = rowData["Role"] as string ?? string.Empty;
            if (managerOfUser)
            {
                return Localization.ImmediateSuperiorOfRequester;
            }
            if(rootManagerOfUser)
            {
                return Localization.TopManager;
            }
            if(requester)
            {
                return Localization.Requester;
            }
            if (!string.IsNullOrEmpty(custom))
            {
                return $"{Localization.Custom} '{custom}'";
            }

            // This branch is reached when no flag is set and sCustom is null or empty.
            return $"{Localization.Group} '{role}'";
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect,
                EGridListHeaderDataFlag.gccfNoFilter | EGridListHeaderDataFlag.gccfAlignCenter | EGridListHeaderDataFlag.gccfPermanentCheckbox);

            AddDbColumn<ColumnIds>(Localization.ApprovalItemType, ColumnIds.ApprovalItem, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/StringCell.cshtml", flags: EGridListHeaderDataFlag.gccfNoFilter);
            AddDbColumn<ColumnIds>(Localization.ExpireAfterHours, ColumnIds.nExpirationHours, SqlDbType.Float, flags: EGridListHeaderDataFlag.gccfNoFilter);
            AddDbColumn<ColumnIds>(Localization.OnlyRequesterOrSupervisorFromGroup, ColumnIds.OnlyRequesterOrHisManager, SqlDbType.Bit, flags: EGridListHeaderDataFlag.gccfNoFilter);
            AddDbColumn<ColumnIds>(Localization.ApprovedAutomaticallyByRequester, ColumnIds.AutoApproveByRequester, SqlDbType.Bit, flags: EGridListHeaderDataFlag.gccfNoFilter);
            AddDbColumn<ColumnIds>(Localization.CustomFormURL, ColumnIds.sApprovalSchemaItemCustomUrl, SqlDbType.NVarChar, flags: EGridListHeaderDataFlag.gccfNoFilter);

            // Hidden data columns supply the row id and the raw fields that ConvertItemType reads.
            // Only iApprovalSchemaItemId is passed true.
            AddDataColumn("iApprovalSchemaItemId", true);
            AddDataColumn("AuthorityRequester", false);
            AddDataColumn("liApprovalSchemaItemApprovalSchemaId", false);
            AddDataColumn("iApprovalSchemaItemOrder", false);
            AddDataColumn("liApprovalSchemaItemAuthorityRoleId", false);
            AddDataColumn("bApprovalSchemaItemAuthorityManagerOfUser", false);
            AddDataColumn("bApprovalSchemaItemAuthorityRootManagerOfUser", false);
            AddDataColumn("sCustom", false);
            AddDataColumn("Role", false);
        }

        public override string DefaultSortExpression()
        {
            // Sorts by step order, giving "iApprovalSchemaItemOrder ASC".
            return $"{nameof(Database.tApprovalSchemaItem.iApprovalSchemaItemOrder)} ASC";
        }

        /// <summary>
        /// Apart from ApprovalItem and the checkbox, the member names equal tApprovalSchemaItem
        /// column names returned by TASI.*. CustomViewParameters also matches cells by nameof, so
        /// renaming a member changes which column it binds to.
        /// </summary>
        public enum ColumnIds
        {
            ApprovalItem = 0,
            nExpirationHours,
            OnlyRequesterOrHisManager,
            AutoApproveByRequester,
            sApprovalSchemaItemCustomUrl,
            cCheckBoxSelect
        }


        public class ApprovalItemsSelectResponse : SelectCallbackResponse
        {
            public ApprovalItemsSelectResponse(ApprovalItemsGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {
            }

            public ApprovalItemsSelectResponse(CallbackModel model, ApprovalItemsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // The left join keeps items that have no role, with Role null. The literal ''
                // supplies an ApprovalItem column for the grid to bind, and CustomViewParameters
                // replaces its value.
                _query = @"select TASI.*,TR.sRole as Role, '' as ApprovalItem  from tApprovalSchemaItem TASI
left join tRole TR on TASI.liApprovalSchemaItemAuthorityRoleId = TR.iRoleId
where liApprovalSchemaItemApprovalSchemaId = @ApprovalSchemeId";
                _whereParameters.Add("ApprovalSchemeId",((ApprovalItemsGrid)_grid).ApprovalSchemeId);
            }
        }
    }
}

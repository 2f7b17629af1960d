/*
 * Provides the admin grid that lists received-message rules. The constructor declares the columns
 * and then loads saved state under a fixed profile name. The nested select response supplies the
 * SQL that joins each rule to its section and to the person who last changed it. Initial loads and
 * "select" callbacks both build that response: InitialSelect runs it synchronously,
 * HandleCallbackAsync runs it asynchronously, and GetSelCallRes hands it back without running it.
 * Rows sort by OrderNum ascending by default, and two extra data columns carry each row's id and
 * position to the page.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using static System.Data.SqlDbType;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ReceivedMessageRules
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager")]
    public class ReceivedMessageRulesGrid : WebGrid
    {
        /// <summary>
        /// Profile name passed to the WebGrid base constructor; it identifies where this grid's
        /// saved state is kept.
        /// </summary>
        public const string PROFILE_NAME = "Admin\\CReceivedMessageRuleDlg.GridState";

        /// <summary>
        /// Names double as result-set column names from the select query, so sHdSection and sPerson
        /// must match the joined tables' columns; cCheckBoxSelect is the selection checkbox, not a
        /// database column.
        /// </summary>
        public enum ColumnIds
        {
            OrderNum,
            RuleName,
            SubjectCondition,
            BodyCondition,
            SenderCondition,
            ReceiverCondition,
            SendMessage,
            MailTo,
            MailSubject,
            MailText,
            sHdSection,
            ResolveRequest,
            DeleteRequest,
            ModifiedDate,
            sPerson,
            cCheckBoxSelect
        }

        public ReceivedMessageRulesGrid()
            : base(PROFILE_NAME)
        {
            // Columns are declared before LoadState so that the state being loaded has columns to
            // apply to.
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// additionalData is ignored; this overload behaves exactly like the parameterless
        /// constructor.
        /// </summary>
        public ReceivedMessageRulesGrid(Dictionary<string, string> additionalData)
            : this()
        {
        }

        /// <summary>
        /// Its only override is FormatQuery, so everything else about running the select comes from
        /// SelectCallbackResponse.
        /// </summary>
        public class ReceivedMessageRulesSelectResponse : SelectCallbackResponse
        {
            /// <summary>
            /// Used for the first load, when no callback model exists yet.
            /// </summary>
            public ReceivedMessageRulesSelectResponse(ReceivedMessageRulesGrid grid, ControllerContext ctx)
                : base((WebGrid)grid, ctx)
            {
            }

            /// <summary>
            /// Used for client callbacks, which carry a CallbackModel.
            /// </summary>
            public ReceivedMessageRulesSelectResponse(CallbackModel model, ReceivedMessageRulesGrid grid, ControllerContext ctx)
                : base(model, (WebGrid)grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // Left joins keep rules that have no modifying person or no target section,
                // leaving sPerson or sHdSection NULL for those rows; r.* supplies id, OrderNum and
                // the other rule columns the grid declares.
                _query = @"
SELECT r.*, s.sHdSection, p.sPerson 
FROM ReceivedMessageRule r 
left join tPerson p on p.iPersonId = r.ModifiedByPersonId
left join tHdSection s on s.iHdSectionId = r.MoveToSectionId";
            }
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            // The default layout comes from a localized resource string, which GetStateString
            // turns into state for LoadState.
            LoadState(GetStateString(Localization.Admin_ReceivedMessageRules_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var response = new ReceivedMessageRulesSelectResponse(this, ctx);
            // Runs synchronously here, unlike the callback path in HandleCallbackAsync.
            response.Execute();
            return response;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            // Returns the response unexecuted; running it is left to the caller.
            return new ReceivedMessageRulesSelectResponse(model, this, ctx);
        }

        public override async System.Threading.Tasks.Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            // A null model yields a null response rather than an exception.
            if (model == null)
            {
                return null;
            }

            // Only the "select" callback is handled; any other callback name falls through and
            // returns null.
            if (model.callback == "select")
            {
                resp = new ReceivedMessageRulesSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            // Declare Grid columns:
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            
            // OrderNum is the grid's default sort column; see DefaultSortExpression.
            AddDbColumn<ColumnIds>(Localization.Order2, ColumnIds.OrderNum, NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Rule, ColumnIds.RuleName, NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ConditionSubject, ColumnIds.SubjectCondition, NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ConditionBody, ColumnIds.BodyCondition, NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ConditionSender, ColumnIds.SenderCondition, NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ConditionReceiver, ColumnIds.ReceiverCondition, NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // SendMessage, ResolveRequest and DeleteRequest are declared as Bit columns, while the
            // rule's text fields use NVarChar.
            AddDbColumn<ColumnIds>(Localization.SendMessage, ColumnIds.SendMessage, Bit, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.To, ColumnIds.MailTo, NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Subject, ColumnIds.MailSubject, NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.MeesageText, ColumnIds.MailText, NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.CreateInSection, ColumnIds.sHdSection, NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ResolveTicket, ColumnIds.ResolveRequest, Bit, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.RemoveTicket, ColumnIds.DeleteRequest, Bit, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // ModifiedDate is the only right-aligned column; all the others align left.
            AddDbColumn<ColumnIds>(Localization.ModifiedDate, ColumnIds.ModifiedDate, System.Data.SqlDbType.DateTime, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn<ColumnIds>(Localization.ModifiedByPerson, ColumnIds.sPerson, NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // id and OrderNum are added as data columns, separate from the display columns
            // declared above; id also passes the extra true flag.
            AddDataColumn("id", true);
            // The page's commands (Up, Down) read the selected rule's position.
            AddDataColumn("OrderNum");
        }

        public override String DefaultSortExpression()
        {
            // Yields "OrderNum ASC", so rules are listed by their position, the same value the Up
            // and Down commands read.
            return string.Format("{0} ASC", ColumnIds.OrderNum.ToString());
        }
    }
}

/*
 * Holds the models behind the received-message rule pages: a list model that wraps a new grid, a
 * read-only details model, and an edit model with server-side validation. The details and edit
 * models each load one rule by id through Dapper, using the connection and transaction of a
 * ConnectionScope. The details query joins tHdSection to show the target section's short name. The
 * edit query instead reads the raw MoveToSectionId along with the mail subject and text. When a
 * rule is missing, the details model returns a placeholder record, but the edit model returns
 * null.
 */
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ReceivedMessageRules
{
    public class ReceivedMessageRulesModel
    {
        public ReceivedMessageRulesGrid Grid { get; set; }

        public ReceivedMessageRulesModel()
        {
            // Building the grid declares its columns and loads its saved state.
            Grid = new ReceivedMessageRulesGrid();
        }
    }

    public class ReceivedMessageRuleDetailsModel
    {
        public int id { get; set; }
        public string RuleName { get; set; }
        public string SubjectCondition { get; set; }
        public string BodyCondition { get; set; }
        public string SenderCondition { get; set; }
        public string ReceiverCondition { get; set; }
        public bool SendMessage { get; set; }
        public string MailTo { get; set; }
        public bool MoveRequestToService { get; set; }
        public string sHdSectionShort { get; set; }
        public bool ResolveRequest { get; set; }
        public bool DeleteRequest { get; set; }
        public int OrderNum { get; set; }

        /// <summary>
        /// These defaults describe an empty record: id 0 and a localized placeholder name.
        /// </summary>
        public ReceivedMessageRuleDetailsModel()
        {
            id = 0;
            RuleName = Localization.Removed_1;
        }

        public static ReceivedMessageRuleDetailsModel Get(int messageRuleId)
        {
            using (var connectionScope = ConnectionScope.Get())
            {
                // The LEFT JOIN keeps rules that have no target section, and sHdSectionShort stays
                // null for them.
                const string botSql =
@"SELECT id
      ,RuleName
      ,SubjectCondition
      ,BodyCondition
      ,SenderCondition
      ,ReceiverCondition
      ,SendMessage
      ,MailTo
      ,MoveRequestToService
      ,sHdSectionShort
      ,ResolveRequest
      ,DeleteRequest
      ,OrderNum
  FROM ReceivedMessageRule
  LEFT JOIN tHdSection ON MoveToSectionId = iHdSectionId
  WHERE id = @ruleId";

                // SingleOrDefault gives null when no row matches and throws if the id matches more
                // than one row.
                var messageRule = connectionScope.Connection.Query<ReceivedMessageRuleDetailsModel>(botSql, new { ruleId = messageRuleId }, connectionScope.Transaction).SingleOrDefault();

                // A missing rule becomes an object with id 0 and a localized "does not exist" name
                // instead of null, so callers of this Get never receive null.
                return messageRule != null
                    ? messageRule
                    : new ReceivedMessageRuleDetailsModel() { RuleName = Localization.RecordDoesNotExist };
            }
        }
    }

    public class ReceivedMessageRuleEditModel : ReceivedMessageRule
    {
        /// <summary>
        /// RuleName is overridden only to add [Required] for MVC model validation; the value is
        /// still stored in the base class.
        /// </summary>
        [Required]
        public override string RuleName
        {
            get { return base.RuleName; }
            set { base.RuleName = value; }
        }

        public ReceivedMessageRuleEditModel() : base() { }

        public static ReceivedMessageRuleEditModel Get(int messageRuleId)
        {
            // Id 0 means a new rule, so a blank model is returned without querying the database.
            if (messageRuleId == 0)
            {
                return new ReceivedMessageRuleEditModel();
            }
            else
            {
                using (var connectionScope = ConnectionScope.Get())
                {
                    const string botSql =
@"SELECT id
      ,OrderNum
      ,RuleName
      ,SubjectCondition
      ,BodyCondition
      ,SenderCondition
      ,ReceiverCondition
      ,SendMessage
      ,MailTo
      ,MailSubject
      ,MailText
      ,MoveRequestToService
      ,MoveToSectionId
      ,ResolveRequest
      ,DeleteRequest
  FROM ReceivedMessageRule
  WHERE id = @ruleId";

                    // Unlike the details model, a missing rule returns null here, so callers must
                    // check the result.
                    var messageRule = connectionScope.Connection.Query<ReceivedMessageRuleEditModel>(botSql, new { ruleId = messageRuleId }, connectionScope.Transaction).SingleOrDefault();

                    return messageRule;
                }
            }
        }

        /// <summary>
        /// Every failed check adds an error instead of returning early, and the result is
        /// modelState.IsValid, which also counts errors added before this call.
        /// </summary>
        internal bool Validate(ModelStateDictionary modelState)
        {
            // The name-uniqueness check runs even when RuleName is empty, and it receives this
            // rule's id together with the name.
            if (ReceivedMessageRule.IsNameTaken(id, RuleName))
            {
                modelState.AddModelError("RuleName", Localization.MessageRuleNameAlreadyTaken);
            }
            if (string.IsNullOrEmpty(RuleName))
            {
                modelState.AddModelError("RuleName", Localization.FillInThisField);
            }
            // Conditions are checked only for null, so an empty string counts as filled; the error
            // is attached to all four fields so the whole conditions section is flagged.
            if (SubjectCondition == null && BodyCondition == null && SenderCondition == null && ReceiverCondition == null)
            {
                modelState.AddModelError("SubjectCondition", Localization.FillAtLeastOneFieldInSectionConditions);
                modelState.AddModelError("BodyCondition", Localization.FillAtLeastOneFieldInSectionConditions);
                modelState.AddModelError("SenderCondition", Localization.FillAtLeastOneFieldInSectionConditions);
                modelState.AddModelError("ReceiverCondition", Localization.FillAtLeastOneFieldInSectionConditions);
            }
            // Mail fields are required only when sending is enabled; for example, SendMessage true
            // with MailTo null and the subject and text filled adds a single error, on MailTo.
            if (SendMessage)
            {
                if (MailTo == null)
                {
                    modelState.AddModelError("MailTo", Localization.FillInThisField);
                }
                if (MailSubject == null)
                {
                    modelState.AddModelError("MailSubject", Localization.FillInThisField);
                }
                if (MailText == null)
                {
                    modelState.AddModelError("MailText", Localization.FillInThisField);
                }
            }
            if (MoveRequestToService)
            {
                // Any section id that is not positive counts as missing, so 0 fails this check.
                if (!(MoveToSectionId > 0))
                {
                    modelState.AddModelError("MoveToSectionId", Localization.FillInThisField);
                }
            }

            return modelState.IsValid;
        }
    }
}

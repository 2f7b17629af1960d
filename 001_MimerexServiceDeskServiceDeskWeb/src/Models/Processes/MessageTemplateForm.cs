/*
 * Holds a message template being edited for a process state, together with its localized default
 * text and the variables that can be inserted into it. The constructor fetches the default string
 * in the current person's locale, and replaces the supplied message with it when the default flag
 * is set. Variables is recomputed on every read and queries the database for approval templates,
 * where the state's behavior decides which event types apply.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
  public class MessageTemplateForm
  {
    [Required]
    [UIHint("Editor")]
    [StringLength(4000)]
    public string Message { get; set; }
    public string DefaultMessage { get; set; }
    public bool UseDefaultMessage { get; set; }
    public int StateId { get; set; }

    /// <summary>
    /// Approval templates get the approver event type, plus the resolved-ticket flag OR-ed in when
    /// the state is resolved. All other templates get only requester variables.
    /// </summary>
    public List<NestedDropdownListItem> Variables
    {
      get
      {
        if (IsApproval)
        {
          var type = MessageTemplateVariableHelper.MessageTemplateEventType.MessageForApprover;
          if (IsResolvedState)
          {
            type |= MessageTemplateVariableHelper.MessageTemplateEventType.TicketResolved;
          }
          return new MessageTemplateVariableHelper().Get(StateId, null, type);
        }
        else
        {
          return new MessageTemplateVariableHelper().Get(StateId, null, MessageTemplateVariableHelper.MessageTemplateEventType.MessageForRequester);
        }
      }
    }

    public bool IsApproval { get; set; }

    public MessageTemplateForm(string message, int stateId, bool isDefault, bool isApproval)
    {
      Message = message;
      UseDefaultMessage = isDefault;
      IsApproval = isApproval;
      StateId = stateId;

      // The string id depends only on the approval flag.
      var idString = isApproval ? 72 : 79;
      DefaultMessage = Models.Database.tString.GetStringLoc(idString, PersonPrincipal.CurrentPerson.iPersonLocaleId);
      // When the default is requested, the message passed in is discarded.
      if (UseDefaultMessage)
      {
        this.Message = DefaultMessage;
      }
    }

    private bool IsResolvedState
    {
      get
      {
        using (var scope = ConnectionScope.Get())
        {
          // SingleOrDefault gives 0 when no row matches, so an unknown state counts as not
          // resolved. It throws if more than one row matches.
          var id = scope.Connection.Query<int>($@"select TicketStateBehaviorId from TicketState where id = @StateId", new { StateId }, scope.Transaction).SingleOrDefault();

          const int TicketStateResolved = 3;

          return id == TicketStateResolved;
        }
      }
    }
  }
}

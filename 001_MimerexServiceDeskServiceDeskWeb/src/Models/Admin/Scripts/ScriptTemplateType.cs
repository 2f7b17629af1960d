/*
 * Lists script template kinds numbered implicitly from zero, so Empty is the default and inserting
 * a member shifts every later value.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public enum ScriptTemplateType
    {
        Empty,
        LibCode,
        ICommand,
        IGeneralCommand,
        ITicketAutoAction,
        IActAutoAction,
        ITicketApprovalAutoAction,
        IMailMessageAutoAction,
        IPeriodicAction,
        IView,
        IObjectPropertyAutoAction,
        IObjectMoveAutoAction
    }
}

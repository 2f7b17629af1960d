/*
 * Declares a single boolean check, by ticket state id, of whether ad hoc approval is enabled.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface ITicketStateRepository
    {
        bool IsAdHocApprovalEnabled(int stateId);
    }
}

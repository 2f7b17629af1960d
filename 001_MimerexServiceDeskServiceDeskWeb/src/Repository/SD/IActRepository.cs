/*
 * Declares a single boolean check, by act id, of whether the requester is the author or the
 * recipient.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface IActRepository
    {
        bool IsRequesterAuthorOrRecipient(int actId);
    }
}

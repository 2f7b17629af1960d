using Microsoft.Data.SqlClient;
using Rebex.Mail;

namespace Mimerex.Apps.API
{
    /// <summary>
    /// A script run on a mail message received for a ticket of a section; the result tells
    /// whether it handled the message.
    /// </summary>
    public interface IMailMessageAutoAction
    {
        string Name { get; set; }
        bool OnMessageReceived(SqlConnection con, SqlTransaction trans, MailMessage message, int sectionId, int ticketId, int fromPersonId);
    }
}

namespace Mimerex.Global.Performance.Models
{
    /// <summary>
    /// An operation the performance meter measures: on the server (the request's duration), on
    /// the client (the browser reports it), or both.
    /// </summary>
    public class AppOperation
    {
        public enum OperationType
        {
            NotUsed = 0,
            WebAppNone,
            NewTicket,
            CreateTicket,
            TicketCreated,
            Create_ticket_from_mail,
            CreateTicketMessage,
            HDSendMessage,
            SD_Message_New,
            SD_Act_New,
            TicketAssign,
            Ticket_Resolve,
            Click_On_Ticket_Solve_Button,
            Click_On_Create_Request_From_Email_Button,
            SetPageTicketDetailHeader,
            SetPageTicketDetailCommands,
            SetPageTicketDetailCommunicationTab,
            SetPageTicketDetailRelationsTab,
            SetPageTicketDetailObjectTab,
            WebAppGetDetailOnTicket_Communication,
            WebAppGetDetailOnTicket_Relations,
            WebAppGetDetailOnTicket_Objects,
        }

        public AppOperation(OperationType type, bool measureOnServer, bool measureOnClient)
        {
            Type = type;
            MeasureOnServer = measureOnServer;
            MeasureOnClient = measureOnClient;
        }

        public OperationType Type { get; }
        public bool MeasureOnServer { get; }
        public bool MeasureOnClient { get; }
    }
}

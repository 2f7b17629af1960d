using System.Collections.Generic;

namespace Mimerex.API.SD.Model
{
    /// <summary>
    /// What Ticket.Create needs; after the call Ticket holds the new id and starting act id.
    /// </summary>
    public class NewTicketModel
    {
        public Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket Ticket { get; set; }
        /// <summary>Body of the first act.</summary>
        public Mimerex.API.Common.Model.HtmlTextModel Description { get; set; }
        public InitialActSettings InitialActModel { get; set; } = new InitialActSettings();
        public Mimerex.API.Common.Model.CustomColumnsModel CustomColumns { get; set; }
        /// <summary>Ids of the objects (nodes) linked to the new ticket.</summary>
        public IEnumerable<int> LinkedObjects { get; set; }
        /// <summary>An empty subject is taken from the section's subject template.</summary>
        public bool CreateSubjectFromTemplate { get; set; }
        public bool NullColumnsNotSetOnProcess { get; set; } = true;
        /// <summary>Assigns the section's only solver when it has exactly one.</summary>
        public bool AssignSolver { get; set; } = true;
        public bool SendNotification { get; set; } = true;
        public bool InsertToMainSolverServiceUsage { get; set; }
        public bool AssignSolverGroupViaAW { get; set; } = true;
        public bool IgnoreRequiredColumns { get; set; }
        public bool IgnoreRights { get; set; }
    }
}

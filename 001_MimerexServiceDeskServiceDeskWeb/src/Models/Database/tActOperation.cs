using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// What a system act records (tAct.ActOperationId): the operation on the ticket or act that
    /// wrote it.
    /// </summary>
    [Table("dbo.tActOperation")]
    public class tActOperation
    {
        /// <summary>Ids of the tActOperation rows.</summary>
        public enum ActOperation
        {
            Create = 1,
            Delete = 2,
            Edit = 3,
            ChangeState = 4,
            ChangeSolver = 5,
            ChangeSection = 6,
            ChangeDeadline = 7,
            Resolve = 8,
            Diary = 9,
            DiaryIncident = 10,
            ChatByCreator = 11,
            ChatByParticipant = 12,
            ChatByTicketLocade = 13
        }

        [Key]
        public virtual int id { get; set; }
        public virtual string Name { get; set; }
    }
}

using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// The kind of an act (message, call, note, system event, ...). bActKindUser marks the kinds a
    /// person may choose when writing an act by hand.
    /// </summary>
    [Table("dbo.tActKind")]
    public class tActKind
    {
        /// <summary>
        /// Ids of the tActKind rows. Several names that callers use stand for the same row.
        /// </summary>
        public enum ActKind
        {
            Email = 1,
            email = Email,
            Message = Email,
            Zpr = Email,
            Zpráva = Email,
            HD = Email,
            PhoneCall = 2,
            Meeting = 3,
            Letter = 4,
            VoiceMessage = 5,
            PaperNote = 6,
            ExternalORDiary = 7,
            Note = 8,
            Pozn = Note,
            Poznámka = Note,
            ActualExecutorNote = Note,
            SystemEvent = 9,
            SystemMessage = SystemEvent,
            LOG = SystemEvent,
            Other = 10,
            Notification = 11,
            ChangeSolver = 12,
            WorkedOn = 13,
            ChangeSupportedByPerson = 14,
            CreateChat = 15
        }

        [Key]
        public virtual int iActKindId { get; set; }
        public virtual string sActKind { get; set; }
        public virtual bool bActKindUser { get; set; }

        /// <summary>The kind's name in the reader's language (its table name where no text exists).</summary>
        public static string ActKindToString(ActKind kind)
        {
            switch (kind)
            {
                case ActKind.Email: return Localization.Email;
                case ActKind.PhoneCall: return Localization.PhoneCall;
                case ActKind.Meeting: return Localization.Meeting;
                case ActKind.Letter: return Localization.Letter;
                case ActKind.VoiceMessage: return Localization.VoiceMessage;
                case ActKind.Note: return Localization.Note;
                case ActKind.Other: return Localization.Other;
                case ActKind.Notification: return Localization.Notification;
            }
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<string>("SELECT sActKind FROM tActKind WHERE iActKindId = @id",
                    new { id = (int)kind }, scope.Transaction) ?? kind.ToString();
            }
        }

        /// <summary>All kinds, or with onlyUserKinds only those a person may choose.</summary>
        public static IEnumerable<tActKind> GetAll(bool onlyUserKinds)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tActKind>(
                    "SELECT * FROM tActKind WHERE @onlyUserKinds = 0 OR bActKindUser = 1 ORDER BY iActKindId",
                    new { onlyUserKinds = onlyUserKinds ? 1 : 0 }, scope.Transaction).ToList();
            }
        }

        /// <summary>
        /// The kinds the act may be given when it is edited: a kind the system wrote stays as it
        /// is; an act written by hand may take any kind a person may choose (onlyUserKinds) or any
        /// kind.
        /// </summary>
        public static IEnumerable<tActKind> GetAllAvailableActKindsForAct(bool onlyUserKinds, int actId)
        {
            var all = GetAll(false).ToList();
            var act = tAct.Get(actId);
            var current = all.FirstOrDefault(k => k.iActKindId == act?.liActKindId);
            if (current != null && !current.bActKindUser)
                return new[] { current };
            return all.Where(k => !onlyUserKinds || k.bActKindUser).ToList();
        }
    }
}

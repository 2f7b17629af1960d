using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Which ticket events are notified by mail. The row without section and person holds the
    /// defaults of the whole service desk, a row with a section only those of the section, a row
    /// with a person that person's own choice (for a section, or for all without one).
    /// </summary>
    [Table("dbo.tHdSectionPerson")]
    public class tHdSectionPerson
    {
        [Key]
        public virtual int iHdSectionPersonId { get; set; }
        public virtual int? liHdSectionPersonHdSectionId { get; set; }
        public virtual int? liHdSectionPersonPersonId { get; set; }
        public virtual bool bHdSectionPersonNotifySolverOnHdTicketPassed { get; set; }
        public virtual bool bHdSectionPersonNotifySolverOnHdTicketCreated { get; set; }
        public virtual bool bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged { get; set; }
        public virtual bool bHdSectionPersonNotifySolverOnHdTicketOpen { get; set; }
        public virtual bool bHdSectionPersonNotifySolverOnNewMessageReceived { get; set; }
        public virtual bool bHdSectionPersonNotifyUserOnHdTicketCreated { get; set; }
        public virtual bool bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged { get; set; }
        public virtual bool bHdSectionPersonNotifyUserOnHdTicketResolved { get; set; }
        public virtual bool bHdSectionPersonNotifyUserOnHdTicketSolverOpen { get; set; }
        public virtual bool bNotifySolverOnHdTicketReturnedToOperators { get; set; }

        /// <summary>
        /// The current person's settings for the section (for all sections without one): their
        /// own row, else a new one that starts from the section's defaults, else from the service
        /// desk's.
        /// </summary>
        public static tHdSectionPerson GetNotification(int? sectionId)
        {
            int personId = PersonPrincipal.CurrentPersonId;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var own = scope.Connection.QueryFirstOrDefault<tHdSectionPerson>(@"
SELECT * FROM tHdSectionPerson
WHERE liHdSectionPersonPersonId = @personId
    AND ((@sectionId IS NULL AND liHdSectionPersonHdSectionId IS NULL) OR liHdSectionPersonHdSectionId = @sectionId)",
                    new { personId, sectionId }, scope.Transaction);
                if (own != null)
                    return own;

                var defaults = scope.Connection.QueryFirstOrDefault<tHdSectionPerson>(@"
SELECT TOP 1 * FROM tHdSectionPerson
WHERE liHdSectionPersonPersonId IS NULL AND (liHdSectionPersonHdSectionId = @sectionId OR liHdSectionPersonHdSectionId IS NULL)
ORDER BY CASE WHEN liHdSectionPersonHdSectionId IS NULL THEN 1 ELSE 0 END",
                    new { sectionId }, scope.Transaction) ?? new tHdSectionPerson();
                defaults.iHdSectionPersonId = 0;
                defaults.liHdSectionPersonHdSectionId = sectionId;
                defaults.liHdSectionPersonPersonId = personId;
                return defaults;
            }
        }

        /// <summary>Saves the current person's settings (their own row, made when missing).</summary>
        public static void Update(tHdSectionPerson model)
        {
            model.liHdSectionPersonPersonId = PersonPrincipal.CurrentPersonId;
            if (model.liHdSectionPersonHdSectionId == 0)
                model.liHdSectionPersonHdSectionId = null;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                int? id = scope.Connection.QueryFirstOrDefault<int?>(@"
SELECT iHdSectionPersonId FROM tHdSectionPerson
WHERE liHdSectionPersonPersonId = @personId
    AND ((@sectionId IS NULL AND liHdSectionPersonHdSectionId IS NULL) OR liHdSectionPersonHdSectionId = @sectionId)",
                    new { personId = model.liHdSectionPersonPersonId, sectionId = model.liHdSectionPersonHdSectionId }, scope.Transaction);
                if (id != null)
                {
                    model.iHdSectionPersonId = id.Value;
                    scope.Connection.Update(model, scope.Transaction);
                }
                else
                    model.iHdSectionPersonId = (int)scope.Connection.Insert(model, scope.Transaction);
            }
        }
    }
}

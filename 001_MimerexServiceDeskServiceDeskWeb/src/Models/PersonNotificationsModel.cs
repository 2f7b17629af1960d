/*
 * Reads and saves the current user's two notification switches, e-mail and Teams. Each is stored
 * as an integer profile value under a fixed name. The constructor loads both at once, so a new
 * instance already shows the stored state. Execute writes both back as 1 or 0.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class PersonNotificationsModel
    {
        #region Properties

        public bool SendNotificationsByEmail { get; set; }

        public bool SendNotificationsByTeams { get; set; }
        #endregion

        #region Constructors
        public PersonNotificationsModel()
        {
            GetNotificationSettings();
        }
        #endregion       

        #region Methods
        public void Execute()
        {
            // Both values are written on every save, whether or not they changed. True maps to 1
            // and false to 0.
            ProfileValue.InsertOrUpdate(PersonPrincipal.Current.LocalIdentity.Details.iPersonId, "Software\\ALC\\Service Desk\\SendNotificationByEmail", null, SendNotificationsByEmail ? 1 : 0);
            ProfileValue.InsertOrUpdate(PersonPrincipal.Current.LocalIdentity.Details.iPersonId, "Software\\ALC\\Service Desk\\SendNotificationByTeams", null, SendNotificationsByTeams ? 1 : 0);
        }

        /// <summary>
        /// Reads the non-backup rows for the current person. The IntValue is mapped to bool, so 0
        /// reads as false and any other value as true.
        /// </summary>
        public void GetNotificationSettings()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // When no row exists, e-mail notifications default to on.
                SendNotificationsByEmail = scope.Connection.Query<bool?>(@"
                            SELECT IntValue FROM ProfileValue WHERE ValueName=@name and PersonId=@person and [Backup] = 0", new { name = "Software\\ALC\\Service Desk\\SendNotificationByEmail", person = PersonPrincipal.CurrentPersonId }, scope.Transaction, buffered: true).FirstOrDefault() ?? true;
                // When no row exists, Teams notifications default to off.
                SendNotificationsByTeams = scope.Connection.Query<bool?>(@"
                            SELECT IntValue FROM ProfileValue WHERE ValueName=@name and PersonId=@person and [Backup] = 0", new { name = "Software\\ALC\\Service Desk\\SendNotificationByTeams", person = PersonPrincipal.CurrentPersonId }, scope.Transaction, buffered: true).FirstOrDefault() ?? false;
            }
        }
        #endregion
    }
}

/*
 * Loads and saves the default notification switches, kept in the tHdSectionPerson row whose
 * section and person ids are both null, plus the HTML header properties from tProperty. Get falls
 * back to the constructor defaults when that row is missing, and reads both headers in one pivoted
 * query. Save upserts the row and the HTMLHeader property. HTMLDefaultHeader is only read, never
 * written back.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsSD
{
    public class SettingsSDNotificationsModel
    {
        //alert on workflow
        public bool bHdSectionPersonNotifySolverOnHdTicketPassed { get; set; }
        /// <summary>
        /// Each flag matches the column of the same name, which is how Dapper fills it in Get;
        /// renaming a property breaks that mapping.
        /// </summary>
        public bool bHdSectionPersonNotifySolverOnHdTicketCreated { get; set; }
        public bool bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged { get; set; }
        public bool bHdSectionPersonNotifySolverOnHdTicketOpen { get; set; }
        public bool bHdSectionPersonNotifySolverOnNewMessageReceived { get; set; }
        public bool bHdSectionPersonNotifyUserOnHdTicketCreated { get; set; }
        public bool bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged { get; set; }
        public bool bHdSectionPersonNotifyUserOnHdTicketResolved { get; set; }
        public bool bHdSectionPersonNotifyUserOnHdTicketSolverOpen { get; set; }
        public bool bNotifySolverOnHdTicketReturnedToOperators { get; set; }

        /// <summary>
        /// Filled only by Get; Save reads its HTMLHeader, so it must not be null when saving.
        /// </summary>
        public NotificationStyle notificationStyle { get; set; }


        /// <summary>
        /// Defaults used when no global row exists: every switch is on except notifying solvers
        /// when a ticket's section changes.
        /// </summary>
        public SettingsSDNotificationsModel()
        {
            bHdSectionPersonNotifySolverOnHdTicketPassed = true;
            bHdSectionPersonNotifySolverOnHdTicketCreated = true;
            bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged = false;
            bHdSectionPersonNotifySolverOnHdTicketOpen = true;
            bHdSectionPersonNotifySolverOnNewMessageReceived = true;
            bHdSectionPersonNotifyUserOnHdTicketCreated = true;
            bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged = true;
            bHdSectionPersonNotifyUserOnHdTicketResolved = true;
            bHdSectionPersonNotifyUserOnHdTicketSolverOpen = true;
            bNotifySolverOnHdTicketReturnedToOperators = true;
        }


        /// <summary>
        /// The instance built first is replaced by the query result, so the fallback below is what
        /// actually supplies the defaults.
        /// </summary>
        public static SettingsSDNotificationsModel Get()
        {
            SettingsSDNotificationsModel ret = new SettingsSDNotificationsModel();
            using (var scope = ConnectionScope.Get())
            {
                // FirstOrDefault gives null when no row has both ids null.
                ret = scope.Connection.Query<SettingsSDNotificationsModel>(@"
SELECT bHdSectionPersonNotifySolverOnHdTicketPassed
      ,bHdSectionPersonNotifySolverOnHdTicketCreated
      ,bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged
      ,bHdSectionPersonNotifySolverOnHdTicketOpen
      ,bHdSectionPersonNotifySolverOnNewMessageReceived
      ,bHdSectionPersonNotifyUserOnHdTicketCreated
      ,bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged
      ,bHdSectionPersonNotifyUserOnHdTicketResolved
      ,bHdSectionPersonNotifyUserOnHdTicketSolverOpen
      ,bNotifySolverOnHdTicketReturnedToOperators
  FROM tHdSectionPerson
  WHERE liHdSectionPersonHdSectionId IS NULL AND liHdSectionPersonPersonId IS NULL", transaction: scope.Transaction).FirstOrDefault();
                // Without this fallback Get would hold null, and the header assignment below would
                // throw.
                if (ret == null)
                {
                    ret = new SettingsSDNotificationsModel();
                }

                // The pivot turns up to two property rows into one row with a column per property
                // name, taking the MAX of each value. A missing property leaves its column null.
                ret.notificationStyle = scope.Connection.Query<NotificationStyle>(@"select [HTMLDefaultHeader], [HTMLHeader] from (
select sProperty, sPropertyValue
            from tProperty p
            where sProperty = 'HTMLDefaultHeader' or sProperty = 'HTMLHeader'
        ) pb pivot(
            max(sPropertyValue)
            for sProperty in ([HTMLDefaultHeader],[HTMLHeader])
) p", transaction: scope.Transaction).FirstOrDefault();
            }

            return ret;
        }

        /// <summary>
        /// Writes the switches and HTMLHeader in two separate statements on one scope, and always
        /// returns true.
        /// </summary>
        public static bool Save(SettingsSDNotificationsModel model)
        {
            using (var scope = ConnectionScope.Get())
            {
                    // Updates the global row and inserts it, with NULL section and person ids,
                    // only when nothing was updated, so repeated saves keep one such row. The
                    // parameter names are shortened; for example, @returned carries
                    // bNotifySolverOnHdTicketReturnedToOperators.
                    scope.Connection.Query(@"UPDATE tHdSectionPerson SET bHdSectionPersonNotifySolverOnHdTicketPassed = @solverTicketPassed
      ,bHdSectionPersonNotifySolverOnHdTicketCreated = @solverTicketCreated
      ,bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged = @solverSectionChanged
      ,bHdSectionPersonNotifySolverOnHdTicketOpen = @solverTicketOpen
      ,bHdSectionPersonNotifySolverOnNewMessageReceived = @solverMessageReceived
      ,bHdSectionPersonNotifyUserOnHdTicketCreated = @userTicketCreated
      ,bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged = @userDeadlineChanged
      ,bHdSectionPersonNotifyUserOnHdTicketResolved = @userTicketResolved
      ,bHdSectionPersonNotifyUserOnHdTicketSolverOpen = @userSolverOpen
      ,bNotifySolverOnHdTicketReturnedToOperators = @returned  WHERE liHdSectionPersonHdSectionId IS NULL AND liHdSectionPersonPersonId IS NULL
                                         IF @@ROWCOUNT = 0
                                         INSERT INTO tHdSectionPerson(liHdSectionPersonHdSectionId, 
liHdSectionPersonPersonId,
bHdSectionPersonNotifySolverOnHdTicketPassed,
bHdSectionPersonNotifySolverOnHdTicketCreated,
bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged,
bHdSectionPersonNotifySolverOnHdTicketOpen,
bHdSectionPersonNotifySolverOnNewMessageReceived,
bHdSectionPersonNotifyUserOnHdTicketCreated,
bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged,
bHdSectionPersonNotifyUserOnHdTicketResolved,
bHdSectionPersonNotifyUserOnHdTicketSolverOpen,
bNotifySolverOnHdTicketReturnedToOperators
) VALUES(NULL, NULL, @solverTicketPassed, @solverTicketCreated, @solverSectionChanged, @solverTicketOpen, @solverMessageReceived, @userTicketCreated,
@userDeadlineChanged, @userTicketResolved, @userSolverOpen, @returned)", new { solverTicketPassed = model.bHdSectionPersonNotifySolverOnHdTicketPassed, solverTicketCreated = model.bHdSectionPersonNotifySolverOnHdTicketCreated, solverSectionChanged = model.bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged, solverTicketOpen = model.bHdSectionPersonNotifySolverOnHdTicketOpen, solverMessageReceived = model.bHdSectionPersonNotifySolverOnNewMessageReceived, userTicketCreated = model.bHdSectionPersonNotifyUserOnHdTicketCreated, userDeadlineChanged = model.bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged, userTicketResolved = model.bHdSectionPersonNotifyUserOnHdTicketResolved, userSolverOpen = model.bHdSectionPersonNotifyUserOnHdTicketSolverOpen, returned = model.bNotifySolverOnHdTicketReturnedToOperators },transaction: scope.Transaction);
                // The same update-then-insert for HTMLHeader. Reading model.notificationStyle
                // throws if it is null.
                scope.Connection.Query(@"UPDATE tProperty SET sPropertyValue = @htmlHeader where sProperty = 'HTMLHeader'
                                         IF @@ROWCOUNT = 0
                                         INSERT INTO tProperty(sProperty, sPropertyValue) VALUES('HTMLHeader', @htmlHeader)", new { htmlHeader = model.notificationStyle.HTMLHeader }, transaction: scope.Transaction);
            }
            return true;
        }

        /// <summary>
        /// The property names match the pivot's column names, which is how Dapper fills them.
        /// </summary>
        public class NotificationStyle
        {
            public String HTMLDefaultHeader { get; set; }
            public String HTMLHeader { get; set; }
        }
    }
}

/*
 * Builds one notification entry per NotificationKind name, in the order Enum.GetNames returns them
 * (by underlying value), so a list index lines up with a kind. GetCustomNotifications reads each
 * kind's template row for a section from tEmailTemplate inside one connection scope, and falls
 * back to a default entry when no row exists. GetEmptyCustomNotifications returns a list of
 * defaults of the same length without querying.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service;
using Dapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	public class CustomNotification
	{
        public bool UseCustom { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }

        public static List<CustomNotification> GetCustomNotifications(int sectionId)
        {
            List<CustomNotification> result = new List<CustomNotification>();

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                foreach (var notificationKind in System.Enum.GetNames(typeof(NotificationKind)))//order is important
                {

                    // QuerySingleOrDefault gives null when no row matches, and that is replaced by
                    // a new instance with UseCustom false and null texts; more than one matching
                    // row for a section and kind makes Dapper throw.
                    var templatedProperties = scope.Connection.QuerySingleOrDefault<CustomNotification>(
                        @"select bActive as UseCustom, mSubject as Subject, mTextBody as Message from tEmailTemplate where liHdSectionId = @sectionId and sNotificationKind = @kind",
                        new { sectionId, kind = notificationKind }, scope.Transaction)
                        ?? new CustomNotification();

                    result.Add(templatedProperties);
                }
            }

            return result;       
        }

        public static List<CustomNotification> GetEmptyCustomNotifications()
        {
            List<CustomNotification> result = new List<CustomNotification>();

                foreach (var notificationKind in System.Enum.GetNames(typeof(NotificationKind)))//order is important
                {

                    CustomNotification templatedProperties = new CustomNotification();

                    result.Add(templatedProperties);
                }

            return result;
        }
    }
}

/*
 * Reads and writes the unreported time tolerance, which is kept as a single tProperty row and
 * exposed as a minutes string.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsSD
{
    public class SettingsSDAttendanceModel
    {
        public string minutes { get; set; }

        public static SettingsSDAttendanceModel Get()
        {
            SettingsSDAttendanceModel ret = new SettingsSDAttendanceModel();
            using (var scope = ConnectionScope.Get())
            {
                // FirstOrDefault replaces the new instance, so Get returns null when no
                // UnreportedTimeTolerance row exists.
                ret = scope.Connection.Query<SettingsSDAttendanceModel>(@"Select iPropertyValue AS minutes FROM tProperty
WHERE sProperty = 'UnreportedTimeTolerance'", transaction: scope.Transaction).FirstOrDefault();
            }
            return ret;

        }

        public static bool Save(SettingsSDAttendanceModel model)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Updates the row and inserts it only when the update touched none, so repeated
                // saves keep a single property row.
                scope.Connection.Query(@"UPDATE tProperty SET iPropertyValue = @minutes where sProperty = 'UnreportedTimeTolerance'
                                         IF @@ROWCOUNT = 0
                                         INSERT INTO tProperty(sProperty, iPropertyValue) VALUES('UnreportedTimeTolerance', @minutes)",
                    new { model.minutes },
                    transaction: scope.Transaction);
            }
            // Always returns true; a failing query throws instead.
            return true;
        }
    }
}

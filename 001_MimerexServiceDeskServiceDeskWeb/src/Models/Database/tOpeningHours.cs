using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Opening hours (a working calendar): week times (tWeekOpeningHours) and exceptions
    /// (tOpeningHoursException), in a time zone, optionally without a region's bank holidays.
    /// SLAs count their times in these hours.
    /// </summary>
    [Table("dbo.tOpeningHours")]
    public class tOpeningHours
    {
        [Key]
        public virtual int iOpeningHoursId { get; set; }
        public virtual string sOpeningHours { get; set; }
        public virtual string mDescription { get; set; }
        public virtual string mNotes { get; set; }
        public virtual int? TimeZoneId { get; set; }
        public virtual int? BankHolidayRegionId { get; set; }

        public static tOpeningHours Get(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<tOpeningHours>(id, scope.Transaction);
            }
        }
    }
}

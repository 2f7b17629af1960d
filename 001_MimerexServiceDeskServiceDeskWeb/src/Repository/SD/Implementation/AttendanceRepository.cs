/*
 * Records a person's attendance as intervals in tWorkTime, where a row with dStop NULL is the
 * open, current interval. Break reasons come from a semicolon-separated setting. IsBreakOn treats
 * an open row whose notes match one of those reasons as a break. IsAttendanceOn treats any open
 * row as attendance. FinishCurrentIntervalAndStartNew closes the open rows and opens a new one.
 * Every query runs on the ambient ConnectionScope connection and its transaction.
 */
using System.Collections.Generic;
using System.Linq;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class AttendanceRepository : IAttendanceRepository
    {
        public IEnumerable<string> GetBreakReasons()
        {
            var notes = DbProperty.SDAttendanceBreakReason;
            if (string.IsNullOrEmpty(notes))
            {
                return new List<string>();
            }

            // Empty pieces are dropped, so "Lunch;;Doctor;" gives two reasons and a setting of
            // only ";" gives none.
            return notes.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        public bool IsBreakOn(int personId)
        {
            var reasons = GetBreakReasons();
            // With no reasons configured no note can match, so the query is skipped.
            if (!reasons.Any())
            {
                return false; //break is disabled
            }

            //IsWorking is true when it has no stop of when stop is in reasons - so after changing cause of break (disable the reason) last break is finished as working (that will allow subsequent break)
            var sql = @"SELECT bIsWorking = CASE WHEN EXISTS(SELECT 1 FROM tWorkTime WHERE liPersonId = @personId AND dStop IS NULL and mNotes in @reasons) THEN 1 ELSE 0 END";

            using (ScopeInfo ctx = ConnectionScope.Get())
            {
                // Dapper expands the reasons sequence into one parameter per item for the IN list.
                return ctx.Connection.ExecuteScalar<bool>(sql, new { personId, reasons }, ctx.Transaction);
            }
        }

        public bool IsAttendanceOn(int personId)
        {
            using (ScopeInfo ctx = ConnectionScope.Get())
            {
                // Any open row counts, whether its notes name a break reason or not.
                return ctx.Connection.Query("select iWorkTimeId from tWorkTime where liPersonId = @personId and dStop is null", new { personId }, ctx.Transaction).Any();
            }
        }

        public void FinishCurrentIntervalAndStartNew(int personId, string note)
        {
            using (ScopeInfo ctx = ConnectionScope.Get())
            {
                // Closes every open row of the person, not only one, stamping stop and
                // modification with server UTC time.
                ctx.Connection.Execute(
                    @"update tWorkTime set dStop=GETUTCDATE(),dStopped=GETUTCDATE(),liStoppedPersonId= @personId,
                    dModified= GETUTCDATE(),liModifiedPersonId= @personId where liPersonId= @personId and dStop is null",
                    new { personId }, ctx.Transaction);

                // The NOT EXISTS guard skips the insert while an open row still exists, so this
                // step never adds a second open interval for the person.
                ctx.Connection.Execute(
                    @"
                insert into tWorkTime (liPersonId,dStart,mNotes,dCreated,liCreatedPersonId,dModified,liModifiedPersonId)
                select @personId, GETUTCDATE(), @note, GETUTCDATE(), @personId, GETUTCDATE(), @personId
                where not exists(select 1 from tWorkTime where liPersonId = @personId and dStop is null)", new { personId, note }, ctx.Transaction);
            }
        }
    }
}

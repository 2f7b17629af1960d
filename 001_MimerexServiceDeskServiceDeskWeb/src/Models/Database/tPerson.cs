/*
 * Answers per-person questions with Dapper queries against the database. The questions are: does
 * the person have an open work interval (a tWorkTime row with no dStop), did it start on another
 * local day, how many worked hours in a range have no reported acts, do they have SLA access in a
 * section, and do they have backed-up profile settings. Each query method opens its own
 * ConnectionScope and passes its connection and transaction to the query. SaveCustomColumns
 * instead loads the record through Get and hands the values to its custom column collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	public partial class tPerson
	{
        public static Boolean IsWorkingOverMidnight(Int32 id)
		{
			using (ScopeInfo scope = ConnectionScope.Get())
			{
				String dStart = "";
				// The query also returns the server's UTC time, so start and now come from the
				// same clock; if several open intervals exist, only the first row is used.
				var res = scope.Connection.Query<dynamic>("select dStart, GETUTCDATE() dNow from tWorkTime where liPersonId= @PersonId and dStop is null", new { PersonId = id }, scope.Transaction, true).FirstOrDefault();
                if (res != null)
				{
					dStart = res.dStart.ToString();
					String dNow = res.dNow.ToString();
                    DateTime dtStart;
                    // Both values go through a string round trip; a failed parse leaves the
                    // default DateTime.
                    DateTime.TryParse(dStart, out dtStart);
                    DateTime dtNow;
                    DateTime.TryParse(dNow, out dtNow);
                    dtStart = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(dtStart);
                    dtNow = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(dtNow);
                    // Dates are compared only after conversion to the current user's local time,
                    // so midnight is the user's. For example, a start at 23:30 and a now of 00:15
                    // the next day have different dates and return true.
                    if (dtStart.Date != dtNow.Date)
					{
						return true;
					}
				}
				return false;
			}
		}

		public static Boolean IsWorking(Int32 id)
		{
			using (ScopeInfo scope = ConnectionScope.Get())
			{
				int result = scope.Connection.Query<int>("SELECT bIsWorking = CASE WHEN EXISTS(SELECT 1 FROM tWorkTime WHERE liPersonId = @PersonId AND dStop IS NULL) THEN 1 ELSE 0 END", new { PersonId = id }, scope.Transaction, true).FirstOrDefault();
				return (result == 1);
			}
		}

        public static Int32 WorkingIntervalId(Int32 id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Returns 0 when the person has no open interval.
                return scope.Connection.Query<Int32>("select iWorkTimeId from tWorkTime where dStop is null and liPersonId = @personId", new { personId = id }, scope.Transaction, true).FirstOrDefault();
            }
        }

		public static Double NonReportedTimeHours(int id, int ignoreActId, DateTime from, DateTime to)
		{
			using (ScopeInfo scope = ConnectionScope.Get())
			{
				// The end of the range is capped at the current UTC time. Each interval is clipped
				// to the range. An open interval has a NULL dStop, so the comparison fails and it
				// ends at @endDate. Day fractions times 24 give hours. Reported hours add work and
				// travel hours of acts that are not removed, excluding ignoreActId.
				var row = scope.Connection.Query(@"DECLARE @endDate datetime;
			SET @endDate = CASE WHEN @DayEnd < GETUTCDATE() THEN @DayEnd ELSE GETUTCDATE() END;
            SELECT
            nWorked = ISNULL((SELECT  SUM (CAST(dStop - dStart AS FLOAT) * 24.0 )-- odpracovany cas
            FROM
            (
	            SELECT CASE WHEN dStart < @DayStart THEN @DayStart ELSE dStart END AS dStart,
		            CASE WHEN dStop < @endDate THEN dStop ELSE @endDate END AS dStop
	            FROM tWorkTime WT
	            WHERE dStart < @endDate AND (dStop > @DayStart OR dStop IS NULL) AND liPersonId = @PersonId
            ) AS WorkIntervals), 0),

            nReported = ISNULL((SELECT SUM(ISNULL(nActWorkHours, 0) + ISNULL(nActTravelHours, 0))-- vykazany cas
            FROM tAct
            WHERE dAct BETWEEN @DayStart AND @DayEnd
	            AND dActRemoved IS NULL
	            AND liActFromPersonId = @PersonId
                AND iActId <> @ActId), 0)", new
                {
                    PersonId = id,
                    DayStart = from,
                    DayEnd = to,
                    ActId = ignoreActId
                }, scope.Transaction, true).FirstOrDefault();
                if (row == null)
                {
                    // -1 signals that no row came back, as distinct from zero unreported time.
                    return -1;
                }
                // For example, 8.5 worked and 6 reported gives 2.5; 9 reported gives 0, not a
                // negative value.
                return Math.Max(row.nWorked - row.nReported, 0.0);
			}
		}

        public static void SaveCustomColumns(Int32 id, IEnumerable<ColumnValue> values)
        {
            Get(id).CustomColumns.UpdateValues(values, null, false);
        }

        public static Boolean HasAnySla(Int32 id, Int32 sectionId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var row = scope.Connection.Query(@"
                    SELECT * 
                    FROM vSlaAccess
                    WHERE liSlaAccessPersonId = @Person AND liSlaAccessHdSectionId = @Section", new
                {
                    Person = id,
                    Section = sectionId
                }, scope.Transaction, true).FirstOrDefault();

                // Any access row in the section counts, whatever its SLA.
                return row != null;
            }
        }

        public static Boolean HasSla(Int32 id, Int32 sectionId, Int32 slaId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var row = scope.Connection.Query(@"
                    SELECT * 
                    FROM vSlaAccess
                    WHERE liSlaAccessPersonId = @Person AND liSlaAccessHdSectionId = @Section AND liSlaAccessSlaId = @Sla", new
                {
                    Person = id,
                    Section = sectionId,
                    Sla = slaId
                }, scope.Transaction, true).FirstOrDefault();

                // Narrower than HasAnySla: the row must also match the given SLA.
                return row != null;
            }
        }

        public static Boolean HaveSettingsBackup(Int32 personId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // True when at least one ProfileValue row for the person is marked as backup.
                return scope.Connection.Query<int>(
                    @"SELECT COUNT(*) cnt
			    FROM ProfileValue
			    WHERE PersonId=@iPersonId AND [Backup] = 1"
                    , new
                    {
                        iPersonId = personId,
                    }, scope.Transaction, true).FirstOrDefault() > 0;
            }
        }
    }
}

/*
 * Builds one person's monthly attendance summary for the selected month and year, with worked
 * hours, expected workload, overtime balances, time-off counts and used vacation, each formatted
 * as a display string. The constructor that takes the month-report flag runs Calculate before it
 * creates the month report grid, because Calculate sets the InsertWork and InsertTimeOff flags
 * that the grid receives. Every figure comes from SQL run through a ConnectionScope connection
 * with Dapper. Month and year boundaries are treated as the signed-in person's local time and
 * converted to UTC before querying. Static helpers check the signed-in person's rights over
 * another person and supply people for an attendance combo box.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AttendanceModel
    {
        [Display(ResourceType = typeof(Localization), Name = "Employee")]
        public int personId { get; set; }
        /// <summary>
        /// Selected month, 1 to 12; Calculate passes it to the DateTime constructor, which throws
        /// ArgumentOutOfRangeException for any other value.
        /// </summary>
        public int month { get; set; }
        public int year { get; set; }
        public AttendanceMonthReportGrid AMRGrid { get; set; }
        public AttendanceColleaguesGrid ACGrid { get; set; }
        public bool IsMonthReportTab { get; set; }
        /// <summary>
        /// Set by Calculate as "hh:mm (h.hh)", for example 7.5 hours becomes "07:30 (7.50)".
        /// </summary>
        public string workTime { get; set; }
        public string workLoad { get; set; }
        public string illness { get; set; }
        public string vocation { get; set; }
        public string paidTimeOff { get; set; }
        public string unpaindTimeOff { get; set; }
        /// <summary>
        /// Overtime balance for the selected month; overtimeYear covers the selected year up to the
        /// month's end, and overTimeAll runs from the fixed lower bound also used by AllYears.
        /// </summary>
        public string overtimeMonthYear { get; set; }
        public string overtimeYear { get; set; }
        public string overTimeAll { get; set; }
        public DateTime workTimeInMonth { get; set; }
        /// <summary>
        /// Filled by Calculate from CanInsertWork and CanInsertTimeOff for personId.
        /// </summary>
        public bool InsertWork { get; set; }
        public bool InsertTimeOff { get; set; }
        public string ExhaustedVacation { get; set; }

        public AttendanceModel() { }

        /// <summary>
        /// Each argument must have a value, because .Value on a null nullable throws
        /// InvalidOperationException.
        /// </summary>
        public AttendanceModel(int? personId, int? month, int? year)
        {
            this.personId = personId.Value;
            this.month = month.Value;
            this.year = year.Value;
        }

        /// <summary>
        /// Copies only the selection from the posted model; the figures and the month grid are
        /// built only for the month-report tab, and the colleagues grid is always built.
        /// </summary>
        public AttendanceModel(AttendanceModel model, bool monthReportTab, HttpContextBase ctx)
        {
            this.personId = model.personId;
            this.month = model.month;
            this.year = model.year;
            IsMonthReportTab = monthReportTab;

            if (IsMonthReportTab)
            {
                // Must run first: it sets InsertWork and InsertTimeOff, which the grid constructor
                // below takes.
                Calculate();

                AMRGrid = new AttendanceMonthReportGrid(personId, month, year, InsertWork, InsertTimeOff);
                AMRGrid.LoadState();
            }

            ACGrid = new AttendanceColleaguesGrid();
            ACGrid.LoadState();
        }
        public void Calculate()
        {
            DateTime monthEnd;
            // The month is the half-open range from its first day to the first day of the next
            // month, so December of year Y ends at January 1 of Y+1.
            DateTime monthStart = new DateTime(year, month, 1);
            if (month == 12)
            {
                monthEnd = new DateTime(year + 1, 1, 1);
            }
            else
            {
                monthEnd = new DateTime(year, month + 1, 1);
            }
            DateTime yearStart = new DateTime(year, 1, 1);
            // Despite its name this is the start of the all-time range used for overTimeAll, not
            // the end of a year.
            DateTime yearEnd = new DateTime(2009, 1, 1);

            // Boundaries are converted with the signed-in person's details, not those of the
            // person being viewed.
            DateTime monthStartUtc = PersonPrincipal.Current.LocalIdentity.Details.ConvertLocalDateToUtc(monthStart);
            DateTime monthEndUtc = PersonPrincipal.Current.LocalIdentity.Details.ConvertLocalDateToUtc(monthEnd);
            DateTime yearStartUtc = PersonPrincipal.Current.LocalIdentity.Details.ConvertLocalDateToUtc(yearStart);
            DateTime yearEndUtc = PersonPrincipal.Current.LocalIdentity.Details.ConvertLocalDateToUtc(yearEnd);

            // Fills illness, vocation, paidTimeOff and unpaindTimeOff for the same month.
            this.LoadTimeOffsToDataSetUtc(monthStartUtc, monthEndUtc);

            double rawReportedtData = Math.Round(GetWorkedTimeFloatHours(monthStartUtc, monthEndUtc), 2);
            // The "00" format rounds the minute part, so 7.33 hours gives 0.33*60 = 19.8 and shows
            // "07:20 (7.33)".
            workTime = String.Format("{0:00}:{1:00} ({2:0.00})", (int)rawReportedtData, (rawReportedtData - (int)rawReportedtData) * 60, rawReportedtData);

            // Passing false gives the full month's expected hours, including days still to come.
            rawReportedtData = Math.Round(GetWorkLoadAtInterval(monthStartUtc, monthEndUtc, false, DateTime.UtcNow), 2);
            workLoad = String.Format("{0:00}:{1:00}", (int)rawReportedtData, (rawReportedtData - (int)rawReportedtData) * 60);

            // Overtime is worked hours minus expected hours up to the end of today, minus overtime
            // already disposed of in the same range.
            rawReportedtData = Math.Round(GetWorkedTimeFloatHours(monthStartUtc, monthEndUtc) - GetWorkLoadAtInterval(monthStartUtc, monthEndUtc, true, DateTime.UtcNow) - GetDisposedOvertimes(monthStartUtc, monthEndUtc), 2);
            // Between -1 and 0 the integer part truncates to 0 and would lose its sign, so a "-"
            // is written by hand: -0.5 becomes "-00:30", while -2.25 goes to the else branch and
            // prints "-02:15".
            if (rawReportedtData < 0 && rawReportedtData > -1)
            {
                overtimeMonthYear = $"-{(int)rawReportedtData:00}:{Math.Abs((rawReportedtData - (int)rawReportedtData) * 60):00}";
            }
            else
            {
                overtimeMonthYear = String.Format("{0:00}:{1:00}", (int)rawReportedtData, Math.Abs((rawReportedtData - (int)rawReportedtData) * 60));
            }

            // Same calculation from January 1 of the selected year to the end of the selected
            // month.
            rawReportedtData = Math.Round(GetWorkedTimeFloatHours(yearStartUtc, monthEndUtc) - GetWorkLoadAtInterval(yearStartUtc, monthEndUtc, true, DateTime.UtcNow) - GetDisposedOvertimes(yearStartUtc, monthEndUtc), 2);
            if (rawReportedtData < 0 && rawReportedtData > -1)
            {
                overtimeYear = $"-{(int)rawReportedtData:00}:{Math.Abs((rawReportedtData - (int)rawReportedtData) * 60):00}";
            }
            else
            {
                overtimeYear = String.Format("{0:00}:{1:00}", (int)rawReportedtData, Math.Abs((rawReportedtData - (int)rawReportedtData) * 60));
            }

            // Same calculation from the fixed lower bound to the end of the selected month.
            rawReportedtData = Math.Round(GetWorkedTimeFloatHours(yearEndUtc, monthEndUtc) - GetWorkLoadAtInterval(yearEndUtc, monthEndUtc, true, DateTime.UtcNow) - GetDisposedOvertimes(yearEndUtc, monthEndUtc), 2);
            if (rawReportedtData < 0 && rawReportedtData > -1)
            {
                overTimeAll = $"-{(int)rawReportedtData:00}:{Math.Abs((rawReportedtData - (int)rawReportedtData) * 60):00}";
            }
            else
            {
                overTimeAll = String.Format("{0:00}:{1:00}", (int)rawReportedtData, Math.Abs((rawReportedtData - (int)rawReportedtData) * 60));

            }

            InsertWork = CanInsertWork(personId);
            InsertTimeOff = CanInsertTimeOff(personId);
            // One decimal place, so 4.5 days of vacation shows "4.5".
            ExhaustedVacation = String.Format("{0:0.0}", GetExhaustedVacation());
        }

        /// <summary>
        /// Sums time-off kind 2 (the kind the time-off breakdown reports as holiday) for this
        /// person from January of the selected year through the selected month, counting a full day
        /// as 1 and a half day (bHalf set) as 0.5. COALESCE returns 0 when there are no rows. It
        /// compares YEAR and MONTH of dTimeOff as stored, with no UTC conversion.
        /// </summary>
        private double GetExhaustedVacation()
        {
            using (var scope = ConnectionScope.Get())
                return scope.Connection.QueryFirstOrDefault<double>(@"SELECT COALESCE(SUM(CASE WHEN bHalf = 0 THEN 1 ELSE 0.5 END), 0) AS exhausedVacation
                                                                    FROM tTimeOff
                                                                    WHERE liTimeOffKindId = @timeOffKind
	                                                                    AND liPersonId = @liPersonId
	                                                                    AND YEAR(dTimeOff) = @year
	                                                                    AND MONTH(dTimeOff) <= @month;", new { timeOffKind = 2, liPersonId = personId, year = year, month = month });
        }

        /// <summary>
        /// Items 1 to 12 with the number as both value and text; the current month is marked
        /// selected.
        /// </summary>
        public IEnumerable<SelectListItem> AllMonths
        {
            get
            {
                var monthes = new List<SelectListItem>();
                for (int i = 1; i <= 12; i++)
                {
                    SelectListItem item = new SelectListItem();
                    item.Selected = (month == i);
                    item.Value = i.ToString();
                    item.Text = i.ToString();
                    monthes.Add(item);
                }
                return monthes;
            }
        }

        /// <summary>
        /// Years run in descending order from the year after the server's current year down to the
        /// fixed lower bound. A year outside that range leaves no item selected.
        /// </summary>
        public IEnumerable<SelectListItem> AllYears
        {
            get
            {
                var years = new List<SelectListItem>();
                int thisYear = DateTime.Now.Year + 1;
                for (int i = thisYear; i >= 2009; i--)
                {
                    SelectListItem item = new SelectListItem();
                    item.Selected = (year == i);
                    item.Value = i.ToString();
                    item.Text = i.ToString();
                    years.Add(item);
                }
                return years;
            }
        }

        /// <summary>
        /// Adds up the Hours of non-removed overtime disposals dated inside the half-open UTC
        /// range. SUM yields NULL when nothing matches, which leaves the result at 0.
        /// </summary>
        private double GetDisposedOvertimes(DateTime intervalStartUtc, DateTime intervalEndUtc)
        {
            var disTime = 0.0;
            using (var scope = ConnectionScope.Get())
            {
                dynamic results = scope.Connection.Query(@"
                                        SELECT SUM(Hours) as time
                                        FROM WorkOvertimeDisposal 
                                        WHERE PersonId = @personId AND RemovedDate IS NULL AND (Date >= @intervalStart AND Date < @intervalEnd)
                                                                ", new { personId, intervalStart = intervalStartUtc, intervalEnd = intervalEndUtc }).FirstOrDefault();

                if (results.time != null)
                {
                    disTime = (double)results.time;
                }
            }
            return disTime;
        }

        /// <summary>
        /// True when the signed-in person is recorded in tPerson as the target's manager, or when
        /// the signed-in person is the target. In that second case the OR clause matches every
        /// tPerson row, so any row is enough.
        /// </summary>
        public static bool CanInsertWork(int iPersonId)
        {
            using (var scope = ConnectionScope.Get())
            {
                dynamic results = scope.Connection.Query(@"SELECT 1 FROM tPerson 
                                                    WHERE ((iPersonId = @iPersonId) 
                                                    AND (liPersonManagerPersonId = @liPersonManagerPersonId)) 
                                                        OR (@liPersonManagerPersonId = @iPersonId)", new { iPersonId = iPersonId, liPersonManagerPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId }, scope.Transaction).FirstOrDefault();

                if (results != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Stricter than CanInsertWork: a person may enter their own time off only when tPerson
        /// records no manager for them; otherwise only the recorded manager may.
        /// </summary>
        public static bool CanInsertTimeOff(int iPersonId)
        {
            using (var scope = ConnectionScope.Get())
            {
                dynamic results = scope.Connection.Query(@"SELECT 1 FROM tPerson WHERE 
                                                    ((iPersonId = @iPersonId) 
                                                    AND (liPersonManagerPersonId = @liPersonManagerPersonId)) 
                                                    OR ( (iPersonId = @iPersonId) AND (@liPersonManagerPersonId = @iPersonId) 
                                                        AND (liPersonManagerPersonId is NULL) )", new { iPersonId = iPersonId, liPersonManagerPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId }, scope.Transaction).FirstOrDefault();

                if (results != null )
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Sums the hours of the person's tWorkTime entries that overlap the range, clipping each
        /// entry to the range. The range end is capped at the current UTC time, and an entry with
        /// no dStop counts as running until that capped end. Minutes are divided by 60.0, so an
        /// entry from 08:00 to 12:30 inside the range adds 270/60 = 4.5.
        /// </summary>
        private double GetWorkedTimeFloatHours(DateTime intervalStartUtc, DateTime intervalEndUtc)
        {
            double workedTime = 0;
            using (var scope = ConnectionScope.Get())
            {
                dynamic results = scope.Connection.Query(@"declare @intervalEnd2 datetime
                                                    set @intervalEnd2 = case when @intervalEnd>getutcdate() then getutcDate() else @intervalEnd end

                                                    select isnull(sum(DATEDIFF(mi,    
                                                    case when dStart<@intervalStart
                                                         then @intervalStart 
                                                         else dStart 
                                                         end, 
                                                    case when isnull(dStop,@intervalEnd2)>@intervalEnd2 
                                                         then @intervalEnd2 
                                                         else isnull(dStop,@intervalEnd2) 
                                                         end 
                                                    )/60.0),0) workedTime  
                                                    from tWorkTime  
                                                    where 
                                                    dStart<@intervalEnd2 and isnull(dStop,@intervalEnd2)>@intervalStart and liPersonId=@personId", new { intervalStart = intervalStartUtc, intervalEnd = intervalEndUtc, personId = personId }).FirstOrDefault();


                if (results.workedTime != null)
                {
                    workedTime = (double)results.workedTime;
                }
            }
            return workedTime;
        }

        /// <summary>
        /// Returns people with a workload that is active now, starts within the next month, or
        /// ended within the last two months. DISTINCT collapses people with several workloads. The
        /// name filter is case- and accent-insensitive through the collation, and a null or empty
        /// pattern returns everyone, ordered by name. Buffered reads all rows while the scope is
        /// still open.
        /// </summary>
        public static async Task<IEnumerable<object>> GetAttendanceComboBoxItemsAsync(CancellationToken cancellationToken, string Pattern = "")
        {
            using (var scope = ConnectionScope.Get())
            {
                return await scope.Connection.QueryAsync( new CommandDefinition(@"
SELECT DISTINCT tPerson.iPersonId, tPerson.sPerson, tPerson.PersonPortraitHash 
	FROM tPerson 
	INNER JOIN tWorkLoad ON tPerson.iPersonId = tWorkLoad.liPersonId 
	where ((dStart<=GETUTCDATE() and isnull(dEnd,GETUTCDATE())>=GETUTCDATE()) 
	or (dStart<=dateadd(M,1,GETUTCDATE()) and dStart>GETUTCDATE()) 
	or (isnull(dEnd,GETUTCDATE())>=dateadd(M,-2,GETUTCDATE()) and isnull(dEnd,GETUTCDATE())<GETUTCDATE())) 
    AND (sPerson LIKE N'%' + @Pattern + N'%' COLLATE Latin1_General_CI_AI OR @Pattern IS NULL OR @Pattern = '')
	ORDER BY sPerson", new { Pattern = Pattern }, scope.Transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
            }
        }


        /// <summary>
        /// Computes expected hours as weekdays, minus bank holidays and time-off days, times the
        /// daily hours of each of the person's workloads, summed over all workloads overlapping the
        /// range.
        /// </summary>
        private double GetWorkLoadAtInterval(DateTime intervalStartUtc, DateTime intervalEndUtc, bool limitIntervalByNow, DateTime nowUtc)
        {
            double aggregatedWorkload = 0;
            // The cut-off becomes the start of tomorrow in the signed-in person's local time,
            // converted back to UTC, so today counts in full. A range starting at or after that
            // cut-off yields 0, and a later end is pulled back to it.
            if (limitIntervalByNow)
            {
                nowUtc = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(nowUtc);
                nowUtc = nowUtc.Date;
                nowUtc = nowUtc.AddDays(1);
                nowUtc = DateTime.SpecifyKind(nowUtc, DateTimeKind.Unspecified);
                nowUtc = PersonPrincipal.Current.LocalIdentity.Details.ConvertLocalDateToUtc(nowUtc);
                if (intervalStartUtc >= nowUtc)
                {
                    return 0;
                }

                if (intervalEndUtc > nowUtc)
                {
                    intervalEndUtc = nowUtc;
                }
            }

            using (var scope = ConnectionScope.Get())
            {
                // One id per workload of this person; each row is clipped and counted separately
                // below.
                var WLIds = scope.Connection.Query<int>("select iWorkLoadId from tWorkLoad where liPersonId=@PersonId", new { PersonId = personId}, transaction: scope.Transaction).ToArray();

                if (WLIds != null)
                {
                    foreach (var WLId in WLIds)
                    {
                        var s = WLId.ToString();

                        // The SQL clamps the workload's start and end into the range, and an
                        // open-ended workload (dEnd NULL) ends at the range end. A workload wholly
                        // outside the range therefore collapses to zero length.
                        dynamic wlRow = scope.Connection.Query(@"select (case when dStart>@intervalEnd then @intervalEnd when dStart<@intervalStart then @intervalStart else dStart end) intervalStart, 
                                case when dEnd IS null then @intervalEnd when dEnd>@intervalEnd then @intervalEnd when dEnd<@intervalStart then @intervalStart else dEnd end intervalEnd, 
                                iWorkHoursPerDay from tWorkLoad where iWorkLoadId=@workLoadId", new { intervalStart = intervalStartUtc, intervalEnd = intervalEndUtc, workLoadId = s }, scope.Transaction).FirstOrDefault();

                        if (wlRow != null)
                        {
                            DateTime wloadIntervalStart = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(wlRow.intervalStart);
                            DateTime wloadIntervalEnd = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(wlRow.intervalEnd);
                            double iWorkHoursPerDay = (double)wlRow.iWorkHoursPerDay;

                            TimeSpan realIntervalLength = wloadIntervalEnd - wloadIntervalStart;

                            // TimeSpan.Days drops any partial day, so a local period of 4 days and
                            // 23 hours counts as 4 days.
                            double daysLength = realIntervalLength.Days;
                            // Returns one row per distinct weekday date in the local period that
                            // is a region 1 bank holiday or a time-off day of this person.
                            // ((DATEPART(dw) + @@DATEFIRST) % 7) is 0 for Saturday and 1 for
                            // Sunday whatever DATEFIRST is set to, so weekends are dropped. The
                            // left joins show whether the date is a holiday and give the time-off
                            // row with its half-day flag.
                            var wtoRows = scope.Connection.Query<WorkTimeOff>(@"select ddate, dBankHoliday, dTimeOff, bHalf from ( 
                                select * from ( 
                                select dBankHoliday as ddate from tBankHoliday 
                                where dBankHoliday>=@intervalStartLocal and dBankHoliday<@intervalEndLocal and liBankHolidayRegionId = 1
                                union 
                                select dTimeOff as ddate from tTimeOff 
                                where dTimeOff>=@intervalStartLocal and dTimeOff<@intervalEndLocal and liPersonId=@personId 
                                ) as base 
                                left join (select dBankHoliday from tBankHoliday where liBankHolidayRegionId = 1) hol on base.ddate = hol.dBankHoliday 
                                left join (select liPersonId, dTimeOff, bHalf from tTimeOff) timeoff on base.ddate = timeoff.dTimeOff and timeoff.liPersonId=@personId 
                                where ((DATEPART(dw, ddate) + @@DATEFIRST) % 7) > 1 
                                ) as altogether", new { intervalStartLocal = wloadIntervalStart, intervalEndLocal = wloadIntervalEnd, personId = personId }, scope.Transaction).ToArray();

                            int daysCount = (int)daysLength;

                            // Removes weekend days from the whole-day count; a clipped period from
                            // one Monday to the next Monday is 7 days and leaves 5.
                            for (int i = 0; i < daysCount; i++)
                            {
                                DateTime day = wloadIntervalStart.AddDays(i);

                                if (day.DayOfWeek == DayOfWeek.Sunday || day.DayOfWeek == DayOfWeek.Saturday)
                                {
                                    daysLength--;
                                    continue;
                                }
                            }

                            foreach (WorkTimeOff timeOff in wtoRows)
                            {
                                // A row with no matching holiday leaves dBankHoliday at DateTime's
                                // default (year 1), so it is time off: a half day removes 0.5 and
                                // a full day removes 1. A bank holiday removes 1 even if time off
                                // was also booked that day.
                                if (timeOff.dBankHoliday.Year == 1)
                                {
                                    if (timeOff.bHalf)
                                    {
                                        daysLength -= 0.5;
                                    }
                                    else
                                    {
                                        daysLength--;
                                    }
                                }
                                else {
                                    daysLength--;
                                }
                            }
                            
                       
                            // For example, 22 weekdays with one bank holiday and one half day off
                            // at 8 hours a day adds (22 - 1 - 0.5) * 8 = 164.
                            aggregatedWorkload += (daysLength * iWorkHoursPerDay);
                        }
                    }
                }
            }

            return aggregatedWorkload;
        }
        /// <summary>
        /// Row shape Dapper fills from the bank-holiday and time-off query; a NULL date column
        /// leaves its field at the DateTime default, and the loop above relies on that.
        /// </summary>
        public class WorkTimeOff
        {
            public DateTime dDate;
            public DateTime dBankHoliday;
            public DateTime dTimeOff;
            public bool bHalf;

            public WorkTimeOff() { }
        }
        /// <summary>
        /// Counts time-off days per kind in the range: kind 1 as illness, 2 as holiday, 3 as paid
        /// and 4 as unpaid. The UTC bounds are turned back into local calendar dates with the time
        /// dropped, so whole local days in [begin, stop) are compared.
        /// </summary>
        private void LoadTimeOffsToDataSetUtc(DateTime intervalStartUtc, DateTime intervalEndUtc)
        {
            DateTime intervalBegin = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(intervalStartUtc);
            DateTime intervalStop = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(intervalEndUtc);

            intervalBegin = new DateTime(intervalBegin.Year, intervalBegin.Month, intervalBegin.Day);
            intervalStop = new DateTime(intervalStop.Year, intervalStop.Month, intervalStop.Day);

            using (var scope = ConnectionScope.Get())
            {
                // Each count is all entries of the kind minus half of the half-day entries, so
                // three illness entries with one half day give 3 - 0.5 = 2.5.
                dynamic results = scope.Connection.Query(
                 @"declare @illness float
                                        set @illness = (select count(liTimeOffKindId) from tTimeOff where liPersonId=@personId and liTimeOffKindId=1 and dTimeOff>=@intervalStart and dTimeOff<@intervalEnd)
                                        set @illness = @illness-0.5*(select count(liTimeOffKindId) from tTimeOff where liPersonId=@personId and bHalf=1 and liTimeOffKindId=1 and dTimeOff>=@intervalStart and dTimeOff<@intervalEnd)

                                        declare @holiday float  
                                        set @holiday = (select count(liTimeOffKindId) from tTimeOff where liPersonId=@personId and liTimeOffKindId=2 and dTimeOff>=@intervalStart and dTimeOff<@intervalEnd) 
                                        set @holiday = @holiday-0.5*(select count(liTimeOffKindId) from tTimeOff where liPersonId=@personId and bHalf=1 and liTimeOffKindId=2 and dTimeOff>=@intervalStart and dTimeOff<@intervalEnd) 

                                        declare @paidOff float  
                                        set @paidOff = (select count(liTimeOffKindId) from tTimeOff where liPersonId=@personId and liTimeOffKindId=3 and dTimeOff>=@intervalStart and dTimeOff<@intervalEnd) 
                                        set @paidOff = @paidOff-0.5*(select count(liTimeOffKindId) from tTimeOff where liPersonId=@personId and bHalf=1 and liTimeOffKindId=3 and dTimeOff>=@intervalStart and dTimeOff<@intervalEnd) 

                                        declare @unpaidOff float  
                                        set @unpaidOff = (select count(liTimeOffKindId) from tTimeOff where liPersonId=@personId and liTimeOffKindId=4 and dTimeOff>=@intervalStart and dTimeOff<@intervalEnd) 
                                        set @unpaidOff = @unpaidOff-0.5*(select count(liTimeOffKindId) from tTimeOff where liPersonId=@personId and bHalf=1 and liTimeOffKindId=4 and dTimeOff>=@intervalStart and dTimeOff<@intervalEnd) 

                                        declare @workloadTimeFullDay float  
                                        set @workloadTimeFullDay = (select isNull(sum(iWorkHoursPerDay),0) from tWorkLoad,(select dTimeOff from tTimeOff where liPersonId=@personId and bHalf=0 and dTimeOff>=@intervalStart and dTimeOff<@intervalEnd) as dayOffDates 
                                                             where liPersonId=@personId and dTimeOff>=dStart and dTimeOff<isNull(dEnd,DATEADD(D,1,dTimeOff)))

                                        declare @workloadTimeHalfDay float  
                                        set @workloadTimeHalfDay = (select isNull(sum(iWorkHoursPerDay),0) from tWorkLoad,(select dTimeOff from tTimeOff where liPersonId=@personId and bHalf=1 and dTimeOff>=@intervalStart and dTimeOff<@intervalEnd) as dayOffDates 
                                                             where liPersonId=@personId and dTimeOff>=dStart and dTimeOff<isNull(dEnd,DATEADD(D,1,dTimeOff)))


                                        select @illness illness, @holiday holiday, @paidOff paidOff, @unpaidOff unpaidOff, (@workloadTimeFullDay+(@workloadTimeHalfDay*0.5)) workloadTime ",
                 new { intervalStart = intervalBegin, intervalEnd = intervalStop, personId = personId }).FirstOrDefault();

                if (results != null)
                {
                    string fmt;

                    // Each count is shown with one decimal, for example "2.5".
                    fmt = "{0:0.0}";
                    illness = String.Format(fmt, (double)results.illness);
                    fmt = "{0:0.0}";
                    vocation = String.Format(fmt, (double)results.holiday);
                    fmt = "{0:0.0}";
                    paidTimeOff = String.Format(fmt, (double)results.paidOff);
                    fmt = "{0:0.0}";
                    unpaindTimeOff = String.Format(fmt, (double)results.unpaidOff);
                }
            }
        }

        /// <summary>
        /// Always true when the viewer is the person being viewed, with no query. Otherwise it
        /// checks the PersonManager table, not the tPerson manager column that CanInsertWork and
        /// CanInsertTimeOff use, so the viewer must be one of the person's listed managers.
        /// </summary>
        public bool CanSeeOvertimeDisposal()
        {
            if (personId == PersonPrincipal.Current.LocalIdentity.Details.iPersonId) return true;
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<bool>(@"
                        SELECT Access = CAST(CASE WHEN @CurrentPersonId IN (SELECT ManagerPersonId FROM PersonManager WHERE EmployeePersonId = @PersonId) THEN 1 ELSE 0 END AS bit)
                    ", new { CurrentPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId, PersonId = personId }, scope.Transaction).FirstOrDefault();
            }
        }
    }
}

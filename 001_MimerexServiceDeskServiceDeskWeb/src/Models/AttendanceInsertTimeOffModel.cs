using System;
using System.Collections.Generic;
using System.Linq;

using Dapper;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Form model for recording and deleting days off for a person.
    /// </summary>
    public class AttendanceInsertTimeOffModel
    {
        public int iPersonId { get; set; }
        public string timeOffKind { get; set; }
        public CustomDateTimeModel startInterval { get; set; }
        public CustomDateTimeModel endInterval { get; set; }
        public int timeOffKindId { get; set; }
        public string notes { get; set; }
        public bool bHalf { get; set; }

        public class TimeOffKindItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public AttendanceInsertTimeOffModel()
        {
        }

        /// <summary>
        /// When day is 0, today's day number is used. Start and end both begin at that local date
        /// with the current time, stored as UTC.
        /// </summary>
        public AttendanceInsertTimeOffModel(int personId, int day, int month, int year)
        {
            iPersonId = personId;
            startInterval = new CustomDateTimeModel();
            endInterval = new CustomDateTimeModel();

            var now = DateTime.Now;
            if (day == 0)
            {
                day = now.Day;
            }

            var dateLocal = new DateTime(year, month, day, now.Hour, now.Minute, now.Second);
            endInterval.Value = startInterval.Value = dateLocal.ToUtc();
            // Kind 2 is the preset choice, and it must exist in tTimeOffKind.
            timeOffKindId = 2;
            timeOffKind = All.Where(i => i.Id == timeOffKindId).FirstOrDefault().Name;
        }

        public IEnumerable<TimeOffKindItem> All
        {
            get
            {
                return tTimeOffKind.GetAll().Select(rt => new TimeOffKindItem { Id = rt.iTimeOffKindId, Name = rt.sTimeOffKind }).ToList();
            }
        }

        public static void DeleteTimeoff(int timeOffId)
        {
            using (ScopeInfo tran = ConnectionScope.Get())
            {
                tran.BeginTransaction();
                tran.Connection.Execute(
                    @"delete tTimeOff where iTimeOffId = @timeOffId",
                    new { timeOffId = timeOffId },
                    tran.Transaction
                    );
                tran.CommitTransaction();
            }
        }

        public bool InsertTimeOff()
        {
            using (ScopeInfo tran = ConnectionScope.Get())
            {
                tran.BeginTransaction();
                int ok = 0;

                // A whole-day request with no end date covers a single day.
                if (!this.bHalf && !this.endInterval.HasValue)
                {
                    endInterval = startInterval;
                }

                // Returns 1 as soon as the range holds one day that is neither a weekend nor a
                // region 1 bank holiday, and returns 0 otherwise. The person's time zone falls
                // back to the DefaultTimeZone property. A half day checks only the start day. The
                // weekday test does not depend on @@DATEFIRST: a result of 0 or 1 means Saturday
                // or Sunday.
                ok = tran.Connection.Query<int>(
@"declare @intervalLength int, @startDate datetime, @endDate datetime, @tzuid nvarchar(128)

set @tzuid = isnull((select TimeZone from tPerson where iPersonId = @personId),(select sPropertyValue from tProperty where sProperty = N'DefaultTimeZone'))
set @startDate = dbo.fnLocalTime(convert(datetime, @startInterval, 120), @tzuid)
set @endDate = dbo.fnLocalTime(convert(datetime, @endInterval, 120), @tzuid)

set @intervalLength = DATEDIFF(D,@startDate,@endDate)+1

declare @dayOfInterval int
set @dayOfInterval = 0

declare @actDate datetime
set @actDate = @startDate

declare @holiday int
set @holiday = 0

while @dayOfInterval <@intervalLength
begin
	select @holiday = case when exists(select * from tBankHoliday where dBankHoliday = @actDate and liBankHolidayRegionId = 1) --svatek
						   then 0
						   when (DATEPART(dw, @actDate) + @@DATEFIRST) % 7 <= 1 --vikend
						   then 0
						   else 1
						   end					   
	if @holiday=1
        begin
            set @dayOfInterval = @intervalLength
		    select 1
        end
	else
        begin
		    set @dayOfInterval = @dayOfInterval+1
            set @actDate = DATEADD(D,1,@actDate)
        end
		
end

select 0", new { personId = iPersonId, startInterval = startInterval.Value.Value, endInterval = (bHalf ? startInterval.Value.Value : endInterval.Value.Value) },
                    tran.Transaction).FirstOrDefault();

                // A range of only weekends and holidays inserts nothing and reports failure.
                if (ok == 0)
                {
                    return false;
                }

                // Inserts one row per working day, at local midnight. A day is skipped if adding
                // this entry would take its total past one day. For example, a half day plus a
                // half day is allowed, but a full day plus a half day is not.
                tran.Connection.Execute(
@"declare @tzuid nvarchar(128)
DECLARE @dTimeOff datetime
set @tzuid = isnull((select TimeZone from tPerson where iPersonId = @iPersonId),(select sPropertyValue from tProperty where sProperty = N'DefaultTimeZone'))
SELECT @dTimeOff = DATEADD(D, 0, DATEDIFF(dd, 0, dbo.fnLocalTime(convert(datetime, @dStartDate, 120), @tzuid)))
SELECT @dEndDate = DATEADD(D, 0, DATEDIFF(dd, 0, dbo.fnLocalTime(convert(datetime, @dEndDate, 120), @tzuid)))
WHILE @dTimeOff <= @dEndDate 
BEGIN 
    SET XACT_ABORT ON 
    BEGIN TRANSACTION 
    IF  ((DATEPART(dw, @dTimeOff) + @@DATEFIRST) % 7) > 1 
        AND

        (select case when exists(select * from tBankHoliday where dBankHoliday=@dTimeOff and liBankHolidayRegionId = 1)
                then 1 
                else 0
                end) = 0
        AND
        (SELECT ISNULL(SUM(CASE WHEN tTimeOff.bHalf = 1 THEN 0.5 ELSE 1.0 END),0) + (CASE WHEN @bHalf = 1 THEN 0.5 ELSE 1.0 END) 
        FROM tTimeOff 
        WHERE dTimeOff=@dTimeOff AND liPersonId=@iPersonId
        ) <= 1.0 
        BEGIN 
            INSERT INTO tTimeOff(liPersonId, liTimeOffKindId, dTimeOff, bHalf, mNotes, dCreated, liCreatedPersonId,dModified, liModifiedPersonId) 
            VALUES (@iPersonId,@liTimeOffKindId,@dTimeOff,@bHalf,@mNotes, GETUTCDATE(),@iCreatedPersonId, GETUTCDATE(),@iCreatedPersonId) 
        END  
    COMMIT TRANSACTION 
    SELECT @dTimeOff = DATEADD(day, 1, @dTimeOff) 
END",
    new
    {
        iPersonId = iPersonId,
        liTimeOffKindId = timeOffKindId,
        bHalf = bHalf,
        mNotes = notes,
        iCreatedPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId,
        dStartDate = startInterval.Value.Value,
        dEndDate = (bHalf ? startInterval.Value.Value : endInterval.Value.Value)
    }, tran.Transaction);

                // Days skipped inside the loop still count as success. The method returns true
                // whenever the first check passed.
                tran.CommitTransaction();
            }

            return true;
        }
    }
}

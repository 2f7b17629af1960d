using System;
using System.Web;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
	public static class DateTimeExtensions
    {
        /// <summary>
        /// Converts a UTC value to the logged-in user's time zone; requires a current principal.
        /// </summary>
        public static DateTime ToUserLocal(this DateTime dt)
        {
            return PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(dt);
        }

        /// <summary>
        /// Convert datetime to specific time zone
        /// </summary>
        /// <param name="dt">Datetime to conversion (must be in UTC format)</param>
        /// <param name="timeZone">Identifier of the system time zone</param>
        /// <returns>Converted UTC datetime to specific time zone</returns>
        public static DateTime ToSpecificTimeZone(this DateTime dt, string timeZone)
        {
            TimeZoneInfo specificTimezone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
            // A Local value is converted to UTC; an Unspecified one (as read from storage) is
            // already in UTC, as ToUserLocal takes it.
            dt = dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            return TimeZoneInfo.ConvertTimeFromUtc(dt, specificTimezone);
        }

        /// <summary>
        /// Without a logged-in user the server's local zone is used.
        /// </summary>
        public static DateTime ToUtc(this DateTime dt)
        {
            if (PersonPrincipal.Current == null) //not logged in, just asume that closest time zone is local
                return dt.ToUniversalTime();
            return PersonPrincipal.Current.LocalIdentity.Details.ConvertLocalDateToUtc(dt);
        }

        /// <summary>
        /// Fraction of a day since midnight, e.g. 18:00 gives 0.75.
        /// </summary>
        public static Double ToOATime(this DateTime dt)
        {
            return dt.ToOADate() - dt.Date.ToOADate();
        }

        /// <summary>
        /// The OLE date epoch is two days before the SQL Server datetime epoch, so subtracting 2.0
        /// gives days since 1900-01-01.
        /// </summary>
        public static Double ToMSSQLDateTime(this DateTime dt)
        {
             return dt.ToOADate() - 2.0;
        }

        /// <summary>
        /// hours is a time of day in UTC hours, e.g. 6.5 for 06:30; today's date is used, so the
        /// result follows today's daylight-saving offset.
        /// </summary>
        public static string GetLocalSendingTimeString(this double hours)
        {

            DateTime dtNow = DateTime.Now;

            dtNow = dtNow.Date + TimeSpan.FromHours(hours);
            dtNow = DateTime.SpecifyKind(dtNow, DateTimeKind.Unspecified);
            dtNow = dtNow.ToUserLocal();

            return dtNow.ToShortTimeString();
        }

        /// <summary>
        /// Reverse of GetLocalSendingTimeString: parses a user-local time and returns the UTC time
        /// of day in hours, which wraps past midnight, e.g. 00:30 at UTC+1 gives 23.5.
        /// </summary>
        public static double GetUtcSendingTimeDouble(this string hours)
        {

            DateTime dtNow = DateTime.Now;

            dtNow = dtNow.Date;
            DateTime timeLocal = DateTime.Parse(hours);



            timeLocal = dtNow + timeLocal.TimeOfDay;
            timeLocal = DateTime.SpecifyKind(timeLocal, DateTimeKind.Unspecified);
            timeLocal = timeLocal.ToUtc();

            return timeLocal.TimeOfDay.TotalHours;

        }

        /// <summary>
        /// Tries the current culture first, then cs-CZ, de-DE, en-US, pl-PL and sk-SK. If all fail,
        /// the result is DateTime.MinValue, because TryParse overwrites the value on failure.
        /// </summary>
        public static DateTime GetDateFromUnknownString(string val)
        {
            DateTime myParsedDate = DateTime.Now;
            try
            {
                myParsedDate = DateTime.Parse(val);

                return DateTime.SpecifyKind(myParsedDate, DateTimeKind.Unspecified);
            }catch {

                foreach (int culture in new int[] { 1029, 1031, 1033, 1045, 1051 })
                {
                    if (DateTime.TryParse(val, System.Globalization.CultureInfo.GetCultureInfo(culture),
                      System.Globalization.DateTimeStyles.AssumeLocal, out myParsedDate))
                    {
                        break;
                    }
                }

                myParsedDate = DateTime.SpecifyKind(myParsedDate, DateTimeKind.Unspecified);

                return myParsedDate;
            }
        }
    }
}

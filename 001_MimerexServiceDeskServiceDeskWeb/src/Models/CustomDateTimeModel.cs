/*
 * Carries one date/time through an HTML form in several string forms: culture-formatted Date and
 * Time, RFC-style yyyy-MM-dd and HH:mm parts, and a "MMMM - yyyy" month form. Setting Value
 * converts a UTC value to the current user's local time (unless NoTimezoneConversion is set) and
 * fills every form. Reading Value first runs Validate, then parses whichever form is active and
 * converts back with ToUtc. HasValue gates all of this. The request constructor rebuilds the
 * strings from posted fields under a property prefix, and the RFC date and month setters also
 * reset HasValue.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System;
using System.Globalization;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class CustomDateTimeModel
    {
        /// <summary>
        /// Backing fields for the RFC-style parts. The Value setter writes them directly so
        /// HasValue is only set once, at the end of that setter.
        /// </summary>
        private string _rfcLocalDate;
        private string _rfcLocalTime;
        private string _rfcLocalDateMonth;

        /// <summary>
        /// ShowSeconds is assigned before Value because the Value setter uses it to choose the "T"
        /// or "t" time format. NoTimezoneConversion is still false at this point, so a value given
        /// here is always converted from UTC to the user's local time.
        /// </summary>
        public CustomDateTimeModel(DateTime? initialUtcValue, bool showSeconds = true, bool showOnlyDate = false)
        {
            ShowSeconds = showSeconds;
            ShowOnlyDate = showOnlyDate;
            if (initialUtcValue != null)
            {
                Value = initialUtcValue.Value;
            }
            else
            {
                Value = null;
            }
            Valid = true;
        }

        public CustomDateTimeModel()
        {
            ShowSeconds = true;
            ShowOnlyDate = false;
            Valid = true;
        }

        /// <summary>
        /// Reads "prefix.dateOnly", "prefix.HasValue", "prefix.UseRfcDateTime",
        /// "prefix.RfcLocalDate", "prefix.RfcLocalTime", "prefix.Date" and "prefix.Time" from the
        /// request. A key that is missing leaves the default (false or null). The context must not
        /// be null. HasValue and UseRfcDateTime only need to start with "true" in any case, so a
        /// combined value such as "true,false" counts as true.
        /// </summary>
        public CustomDateTimeModel(HttpContextBase context, string propertyPrefix)
        {
            ShowSeconds = true;
            ShowOnlyDate = false;

            if (context.Request.Params[propertyPrefix + "." + "dateOnly"] != null)
            {
                ShowOnlyDate = context.Request.Params[propertyPrefix + "." + "dateOnly"].ToLower() == "true";
            }

            HasValue = context.Request.Params[propertyPrefix + "." + "HasValue"] != null
                && context.Request.Params[propertyPrefix + "." + "HasValue"].StartsWith("true", StringComparison.CurrentCultureIgnoreCase);

            if (context.Request.Params[propertyPrefix + "." + "UseRfcDateTime"] != null)
            {
                UseRfcDateTime = context.Request.Params[propertyPrefix + "." + "UseRfcDateTime"] != null
                    && context.Request.Params[propertyPrefix + "." + "UseRfcDateTime"].StartsWith("true", StringComparison.CurrentCultureIgnoreCase);
            }
            // This runs after HasValue is read, and the RfcLocalDate setter overwrites HasValue.
            // When the key is posted, HasValue ends up true only if the posted date is non-empty,
            // whatever "prefix.HasValue" said.
            if (context.Request.Params[propertyPrefix + "." + "RfcLocalDate"] != null)
            {
                RfcLocalDate = context.Request.Params[propertyPrefix + "." + "RfcLocalDate"];
            }
            if (context.Request.Params[propertyPrefix + "." + "RfcLocalTime"] != null)
            {
                RfcLocalTime = context.Request.Params[propertyPrefix + "." + "RfcLocalTime"];
            }
            if (context.Request.Params[propertyPrefix + "." + "Date"] != null)
            {
                Date = context.Request.Params[propertyPrefix + "." + "Date"];
            }
            if (context.Request.Params[propertyPrefix + "." + "Time"] != null)
            {
                Time = context.Request.Params[propertyPrefix + "." + "Time"];
            }
        }

        #region Properties

        /// <summary>
        /// Result of the most recent Validate call. The constructors set it to true.
        /// </summary>
        public bool Valid { get; private set; }

        public DateTime? Value
        {
            get
            {
                // Validate can rewrite Date and Time into normalized short-date and long-time
                // text, so reading Value can change those properties. It also keeps the ParseExact
                // calls below from throwing, because it checks the same formats.
                if (!Validate())
                {
                    return null;
                }

                if (HasValue)
                {
                    DateTime dateTime;
                    // The forms are tried in priority order: RFC, then month only, then date
                    // without time, then date plus time.
                    if (UseRfcDateTime)
                    {
                        // RfcLocalDateTime supplies "T00:00" when no time is set and day "-01"
                        // when only a month is set.
                        dateTime = DateTime.ParseExact(RfcLocalDateTime, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
                    }
                    else if (MonthOnly)
                    {
                        dateTime = DateTime.ParseExact(DateMonth, "MMMM - yyyy", CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces);
                    }
                    else if (string.IsNullOrEmpty(Time))
                    {
                        dateTime = DateTime.ParseExact(Date, "d", CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces);
                    }
                    else
                    {
                        // "G" matches a time with seconds and "g" a time without them. Validate
                        // accepts either one, so both are tried here.
                        try
                        {
                            dateTime = DateTime.ParseExact(Date + " " + Time, "G", CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces);
                        }
                        catch (FormatException)
                        {
                            dateTime = DateTime.ParseExact(Date + " " + Time, "g", CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces);
                        }
                    }

                    // for fields without timezone conversion (e.g. date of birth)
                    if (NoTimezoneConversion)
                    {
                        return dateTime;
                    }

                    return dateTime.ToUtc();
                }

                return null;
            }
            set
            {
                // Each text form is written from the same local value. Date uses the short-date
                // pattern, and Time uses the long pattern when ShowSeconds is true and the short
                // one otherwise. A null value clears Date, Time and the RFC date and time parts.
                if (value.HasValue)
                {
                    DateTime localDateTime = NoTimezoneConversion ? value.Value : PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(value.Value);

                    Date = localDateTime.ToString("d");
                    Time = localDateTime.ToString(ShowSeconds ? "T" : "t");

                    _rfcLocalDate = localDateTime.ToString("yyyy-MM-dd");
                    _rfcLocalTime = localDateTime.ToString("HH:mm");
                    _rfcLocalDateMonth = localDateTime.ToString("yyyy-MM");

                    DateMonth = localDateTime.ToString("MMMM - yyyy");
                }
                else
                {
                    Date = null;
                    Time = null;

                    _rfcLocalDate = null;
                    _rfcLocalTime = null;
                }

                // Set last so the earlier assignments cannot leave HasValue different from whether
                // a value was given.
                HasValue = value.HasValue;
            }
        }

        /// <summary>
        /// Resets Valid to true and returns it. With HasValue false there is nothing to check, so
        /// the result is true. Without RFC mode, month-only mode needs a non-empty DateMonth in
        /// "MMMM - yyyy" form. Otherwise Date must parse, and the full text must then match "d"
        /// when Time is empty, or "G" or "g" when it is not.
        /// </summary>
        public bool Validate()
        {
            Valid = true;
            if (HasValue)
            {
                DateTime time;
                DateTime dateTime;

                if (!UseRfcDateTime)
                {
                    if (MonthOnly)
                    {
                        if (!string.IsNullOrEmpty(DateMonth))
                        {
                            if (!DateTime.TryParseExact(DateMonth, "MMMM - yyyy", CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out dateTime))
                            {
                                Valid = false;
                            }
                        }
                        else
                        {
                            Valid = false;
                        }
                    }
                    else
                    {
                        // A Date that parses in a looser form is rewritten as the current
                        // culture's short date, so the exact "d", "G" or "g" checks below can
                        // succeed.
                        if (DateTime.TryParse(Date, out dateTime))
                        {
                            Date = (dateTime).ToShortDateString();
                        }
                        else
                        {
                            Valid = false;
                        }

                        if (DateTime.TryParse(Time, CultureInfo.CurrentCulture, DateTimeStyles.AllowLeadingWhite
                                                                   | DateTimeStyles.AllowTrailingWhite
                                                                   | DateTimeStyles.AllowInnerWhite
                                                                   | DateTimeStyles.AssumeLocal, out time))
                        {
                            // A parseable Time is rewritten in the long-time pattern, which adds
                            // seconds to a value such as a short time.
                            Time = time.ToLocalTime().ToString("T");
                        }

                        // Date is re-checked against "d" because the getter parses it with that
                        // exact format when Time is empty.
                        if (string.IsNullOrEmpty(Time))
                        {
                            if (!DateTime.TryParseExact(Date, "d", CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out dateTime))
                            {
                                Valid = false;
                            }
                        }
                        else if (!DateTime.TryParseExact(Date + " " + Time, "G", CultureInfo.CurrentCulture, DateTimeStyles.AllowLeadingWhite
                                                                                                                        | DateTimeStyles.AllowTrailingWhite
                                                                                                                        | DateTimeStyles.AllowInnerWhite
                                                                                                                        | DateTimeStyles.AssumeLocal, out dateTime) &&
                            !DateTime.TryParseExact(Date + " " + Time, "g", CultureInfo.CurrentCulture, DateTimeStyles.AllowLeadingWhite
                                                                                                                      | DateTimeStyles.AllowTrailingWhite
                                                                                                                      | DateTimeStyles.AllowInnerWhite
                                                                                                                      | DateTimeStyles.AssumeLocal, out dateTime))
                        {
                            Valid = false;
                        }
                    }
                }
                else if (UseRfcDateTime && !DateTime.TryParseExact(RfcLocalDateTime, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dateTime))
                {
                    // RFC mode accepts only the exact invariant "yyyy-MM-ddTHH:mm" shape, so
                    // seconds are rejected. When HasValue is true but neither an RFC date nor a
                    // month is stored, RfcLocalDateTime is "" and this fails.
                    Valid = false;
                    return Valid;
                }
            }

            return Valid;
        }

        public string Date { get; set; }

        public string Time { get; set; }

        public string DateMonth { get; set; }

        public bool ShowSeconds { get; set; }

        public bool ShowOnlyDate { get; set; }

        public bool MonthOnly { get; set; }

        public bool NoTimezoneConversion { get; set; }

        /// <summary>
        /// Returns "" whenever HasValue is false, even if a value is stored.
        /// </summary>
        public string RfcLocalDate
        {
            get
            {
                if (!HasValue)
                {
                    return "";
                }
                return _rfcLocalDate;
            }
            set
            {
                _rfcLocalDate = value;
                // An empty or null assignment clears HasValue, and any non-empty date sets it.
                HasValue = !string.IsNullOrEmpty(value);
            }
        }

        public string RfcLocalTime
        {
            get
            {
                if (!HasValue)
                {
                    return "";
                }
                return _rfcLocalTime;
            }
            set
            {
                _rfcLocalTime = value;
            }
        }

        public string RfcLocalDateMonth
        {
            get
            {
                if (!HasValue)
                {
                    return "";
                }

                return _rfcLocalDateMonth;
            }
            set
            {
                _rfcLocalDateMonth = value;
                HasValue = !string.IsNullOrEmpty(value);
            }
        }

        /// <summary>
        /// Combines the RFC parts into one "yyyy-MM-ddTHH:mm" string. A date without a time gets
        /// "T00:00". With no date but a month, "yyyy-MM" gets "-01T00:00" to make the first day at
        /// midnight. With neither, or with HasValue false, the result is "".
        /// </summary>
        private string RfcLocalDateTime
        {
            get
            {
                if (!HasValue)
                {
                    return "";
                }

                if (!string.IsNullOrEmpty(_rfcLocalDate))
                {
                    return _rfcLocalDate + "T" + (string.IsNullOrEmpty(_rfcLocalTime) ? "00:00" : _rfcLocalTime);
                }
                else if (!string.IsNullOrEmpty(_rfcLocalDateMonth))
                {
                    return _rfcLocalDateMonth + "-01T00:00";
                }
                else
                {
                    return "";
                }
            }
        }

        private static string RemoveIE11Mess(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            return input.Replace("\u200E", "");
        }

        /// <summary>
        /// Gates Value, Validate and the RFC getters. When false, Value reads as null and the RFC
        /// strings read as "".
        /// </summary>
        public bool HasValue { get; set; }

        public bool UseRfcDateTime { get; set; }

        #endregion
    }
}

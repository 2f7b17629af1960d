/*
 * Edits the recurrence schedule of a stored ticket template. On top of the template's own columns,
 * the model adds string choices for the repetition kind, its sub-option and the end condition,
 * plus dropdown option lists and date-picker wrappers. The id constructor applies today-based
 * defaults, overwrites them from the stored row and derives the choice strings. Only then does it
 * build the dropdowns and pickers, so they show the loaded values. Validate turns RepetitionMethod
 * into the Daily, Weekly, Monthly and Yearly flags and copies the picker dates, so it has to run
 * before Execute, which reads those flags. Execute writes only the fields of the chosen
 * sub-option, clears the rest, and resets creation progress in one transaction when
 * IsPlanningChanged reports a difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Dapper.Contrib.Extensions;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Inherits the template's columns, so the same instance is both the form model and the source
    /// of the values that are compared with and copied into the stored row.
    /// </summary>
    public class TicketTemlateScheduleModel : TicketTemplate
    {
        /// <summary>
        /// Repetition kind as posted by the form: "daily", "weekly", "monthly" or "yearly".
        /// Validate sets every kind flag false for any other value, including null.
        /// </summary>
        public string RepetitionMethod { get; set; }

        /// <summary>
        /// Daily sub-option: "DailyEveryXDays", "DailyEveryWeekday" or "DailyAfterClosing".
        /// </summary>
        public string DailyRepetition { get; set; }

        /// <summary>
        /// Weekly sub-option: "WeeklyEveryXDays" (an interval plus the weekday boxes) or
        /// "WeeklyAfterClosing".
        /// </summary>
        public string WeeklyRepetition { get; set; }

        /// <summary>
        /// Monthly sub-option: "MonthlyDayInMonth", "MonthlyDayInWeek" or "MonthlyAfterClosing".
        /// </summary>
        public string MonthlyRepetition { get; set; }

        /// <summary>
        /// Yearly sub-option: "YearlyDayInMonth", "YearlyDayInWeek" or "YearlyAfterClosing".
        /// </summary>
        public string YearlyRepetition { get; set; }

        /// <summary>
        /// End condition: "count" keeps EndAfter and "date" keeps the end date. Anything else, such
        /// as "unlimited", stores neither.
        /// </summary>
        public string RepetitionEnd { get; set; }

        /// <summary>
        /// SLA default read from the template's column values in LoadStuff, or 0 when none is set.
        /// Execute does not write it.
        /// </summary>
        public int SlaId { get; set; }

        /// <summary>
        /// Dropdown options built by FillStaticLists. Each list marks as Selected the option
        /// matching its nullable source field.
        /// </summary>
        public List<SelectListItem> MonthlyEveryXDayInWeekList { get; set; }

        public List<SelectListItem> MonthlyDayInWeekList { get; set; }

        public List<SelectListItem> YearlyDayInMonthOnMonthList { get; set; }

        public List<SelectListItem> YearlyEveryXDayInWeekList { get; set; }

        public List<SelectListItem> YearlyDayInWeekList { get; set; }

        public List<SelectListItem> YearlyDayInWeekOnMonthList { get; set; }

        /// <summary>
        /// Date picker wrapper for StartDate. Validate and Execute read its Value, so the posted
        /// picker, not StartDate, supplies the start date.
        /// </summary>
        public CustomDateTimeModel CustomStartDate { get; set; }

        /// <summary>
        /// Starts true in SetDefaults and is set false only when Validate rejects the start date.
        /// </summary>
        public bool CustomStartDateValid { get; set; }

        public CustomDateTimeModel CustomEndDate { get; set; }

        public bool Popup { get; set; }

        /// <summary>
        /// No database read happens here, so every schedule field keeps its SetDefaults value.
        /// </summary>
        public TicketTemlateScheduleModel()
        {
            SetDefaults();
            FillStaticLists();
            CustomStartDate = new CustomDateTimeModel(StartDate, true, false);
            CustomEndDate = new CustomDateTimeModel(EndDate, true, false);
            Popup = false;
        }

        /// <summary>
        /// Order matters. SetDefaults must come before LoadStuff so stored values overwrite the
        /// defaults. FillStaticLists and the pickers must come after it so their selections and
        /// dates come from the loaded row.
        /// </summary>
        public TicketTemlateScheduleModel(int id)
        {
            // LoadStuff, GetSlaIdSetOnTemplate, Validate and Execute all look the row up by this
            // id.
            this.id = id;
            SetDefaults();
            LoadStuff();
            FillStaticLists();
            CustomStartDate = new CustomDateTimeModel(StartDate, true, false);
            CustomEndDate = new CustomDateTimeModel(EndDate, true, false);
            Popup = false;
        }

        /// <summary>
        /// Fills the schedule fields with values based on the current local date, so a form
        /// switched to an unused kind or sub-option shows a starting point. LoadStuff overwrites
        /// only the fields of the stored sub-option.
        /// </summary>
        private void SetDefaults()
        {
            Daily = true;
            DailyEveryXDays = 1;
            DailyAfterClosing = 1;
            WeeklyEveryXDays = 1;
            DateTime now = DateTime.Now;
            // Ticks only the box for today's weekday; the other six boxes are not touched here.
            switch (now.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    WeeklyMonday = true;
                    break;

                case DayOfWeek.Tuesday:
                    WeeklyTuesday = true;
                    break;

                case DayOfWeek.Wednesday:
                    WeeklyWednesday = true;
                    break;

                case DayOfWeek.Thursday:
                    WeeklyThursday = true;
                    break;

                case DayOfWeek.Friday:
                    WeeklyFriday = true;
                    break;

                case DayOfWeek.Saturday:
                    WeeklySaturday = true;
                    break;

                case DayOfWeek.Sunday:
                    WeeklySunday = true;
                    break;

                default:
                    break;
            }
            WeeklyAfterClosing = 1;
            MonthlyDayInMonth = now.Day;
            MonthlyDayInMonthEveryXMonths = 1;
            // Week-of-month ordinal by integer division. Day 15 gives 15 / 7 + 1 = 3, day 3 gives
            // 1, and days 28 to 31 give 5, the value the ordinal list labels as last.
            MonthlyEveryXDayInWeek = now.Day / 7 + 1;
            // Casting DayOfWeek yields Monday = 1 through Saturday = 6, the same values
            // FillWithDayInWeek uses for those days.
            MonthlyDayInWeek = (int)now.DayOfWeek;
            MonthlyDayInWeekEveryXMonths = 1;
            MonthlyAfterClosing = 1;
            YearlyDayInMonth = now.Day;
            YearlyDayInMonthOnMonth = now.Month;
            YearlyEveryXDayInWeek = now.Day / 7 + 1;
            YearlyDayInWeek = (int)now.DayOfWeek;
            YearlyDayInWeekOnMonth = now.Month;
            YearlyAfterClosing = 1;

            CustomStartDateValid = true;

            // Default count for the "count" end condition.
            EndAfter = 10;
        }

        /// <summary>
        /// Builds six fresh lists. A null source field falls back to 1 as the selected value, so
        /// the first option is preselected.
        /// </summary>
        private void FillStaticLists()
        {
            MonthlyEveryXDayInWeekList = new List<SelectListItem>();
            FillWithEveryXDayInWeek(MonthlyEveryXDayInWeekList, MonthlyEveryXDayInWeek.GetValueOrDefault(1));

            MonthlyDayInWeekList = new List<SelectListItem>();
            FillWithDayInWeek(MonthlyDayInWeekList, MonthlyDayInWeek.GetValueOrDefault(1));

            YearlyDayInMonthOnMonthList = new List<SelectListItem>();
            FillWithMonth(YearlyDayInMonthOnMonthList, YearlyDayInMonthOnMonth.GetValueOrDefault(1));

            YearlyEveryXDayInWeekList = new List<SelectListItem>();
            FillWithEveryXDayInWeek(YearlyEveryXDayInWeekList, YearlyEveryXDayInWeek.GetValueOrDefault(1));

            YearlyDayInWeekList = new List<SelectListItem>();
            FillWithDayInWeek(YearlyDayInWeekList, YearlyDayInWeek.GetValueOrDefault(1));

            YearlyDayInWeekOnMonthList = new List<SelectListItem>();
            FillWithMonth(YearlyDayInWeekOnMonthList, YearlyDayInWeekOnMonth.GetValueOrDefault(1));
        }

        /// <summary>
        /// Five ordinal options: values 1 to 4 shown as "1." to "4.", then value 5 shown with the
        /// localized last label. A selected value outside 1 to 5 leaves nothing selected.
        /// </summary>
        private void FillWithEveryXDayInWeek(List<SelectListItem> list, int selected)
        {
            for (int i = 1; i < 5; i++)
            {
                SelectListItem s = new SelectListItem();
                s.Text = i.ToString() + ".";
                s.Value = i.ToString();
                s.Selected = (i == selected);
                list.Add(s);
            }

            SelectListItem p = new SelectListItem();
            p.Text = Resources.Localization.Last;
            p.Value = "5";
            p.Selected = (5 == selected);
            list.Add(p);
        }

        /// <summary>
        /// Nine options with values 1 to 9. Monday to Sunday are 1 to 7, followed by 8 for a plain
        /// day and 9 for a weekday.
        /// </summary>
        private void FillWithDayInWeek(List<SelectListItem> list, int selected)
        {
            for (int i = 1; i < 10; i++)
            {
                SelectListItem s = new SelectListItem();
                switch (i)
                {
                    case 1: s.Text = Resources.Localization.Monday.ToLower(); break;
                    case 2: s.Text = Resources.Localization.Tuesday.ToLower(); break;
                    case 3: s.Text = Resources.Localization.Wednesday.ToLower(); break;
                    case 4: s.Text = Resources.Localization.Thursday.ToLower(); break;
                    case 5: s.Text = Resources.Localization.Friday.ToLower(); break;
                    case 6: s.Text = Resources.Localization.Saturday.ToLower(); break;
                    case 7: s.Text = Resources.Localization.Sunday.ToLower(); break;
                    case 8: s.Text = Resources.Localization.Day.ToLower(); break;
                    // Only this entry keeps the resource's casing; the other eight are lowercased.
                    case 9: s.Text = Resources.Localization.WeekDay; break;
                    default:
                        break;
                }
                s.Value = i.ToString();
                s.Selected = (i == selected);
                list.Add(s);
            }
        }

        /// <summary>
        /// Twelve options with values 1 to 12 in calendar order, the same month numbers Validate
        /// passes to DateTime.
        /// </summary>
        private void FillWithMonth(List<SelectListItem> list, int selected)
        {
            for (int i = 1; i < 13; i++)
            {
                SelectListItem s = new SelectListItem();
                switch (i)
                {
                    case 1: s.Text = Resources.Localization.January; break;
                    case 2: s.Text = Resources.Localization.February; break;
                    case 3: s.Text = Resources.Localization.March; break;
                    case 4: s.Text = Resources.Localization.April; break;
                    case 5: s.Text = Resources.Localization.May; break;
                    case 6: s.Text = Resources.Localization.June; break;
                    case 7: s.Text = Resources.Localization.Jule; break;
                    case 8: s.Text = Resources.Localization.August; break;
                    case 9: s.Text = Resources.Localization.September; break;
                    case 10: s.Text = Resources.Localization.October; break;
                    case 11: s.Text = Resources.Localization.November; break;
                    case 12: s.Text = Resources.Localization.December; break;
                    default:
                        break;
                }
                s.Value = i.ToString();
                s.Selected = (i == selected);
                list.Add(s);
            }
        }

        /// <summary>
        /// Reads the stored row and rebuilds the form state. It first derives each choice string
        /// from which stored fields are set. Then, only for planned templates, it copies the fields
        /// belonging to those choices, while fields of other choices keep their SetDefaults values.
        /// </summary>
        private void LoadStuff()
        {
            using (var scope = ConnectionScope.Get())
            {
                TicketTemplate t = scope.Connection.Get<TicketTemplate>(id);

                // Checked in this order, so a row with more than one kind flag set shows as the
                // first match. A row with none, including every non-planned row written by
                // Execute, shows as daily.
                if (t.Weekly) RepetitionMethod = "weekly";
                else if (t.Monthly) RepetitionMethod = "monthly";
                else if (t.Yearly) RepetitionMethod = "yearly";
                else RepetitionMethod = "daily";

                // Execute stores only the active sub-option's fields, so the first populated field
                // identifies the choice, with EveryXDays as the fallback. A non-daily row also
                // lands on the fallback because its daily fields are null.
                if (t.DailyEveryWeekday) DailyRepetition = "DailyEveryWeekday";
                else if (t.DailyAfterClosing.GetValueOrDefault(0) > 0) DailyRepetition = "DailyAfterClosing";
                else DailyRepetition = "DailyEveryXDays";

                if (t.WeeklyAfterClosing.GetValueOrDefault(0) > 0) WeeklyRepetition = "WeeklyAfterClosing";
                else WeeklyRepetition = "WeeklyEveryXDays";

                // Day-in-week is detected by a MonthlyDayInWeek above 0. Day-in-month is the
                // fallback when neither this value nor the after-closing value is positive.
                if (t.MonthlyDayInWeek.GetValueOrDefault(0) > 0) MonthlyRepetition = "MonthlyDayInWeek";
                else if (t.MonthlyAfterClosing.GetValueOrDefault(0) > 0) MonthlyRepetition = "MonthlyAfterClosing";
                else MonthlyRepetition = "MonthlyDayInMonth";

                if (t.YearlyDayInWeek.GetValueOrDefault(0) > 0) YearlyRepetition = "YearlyDayInWeek";
                else if (t.YearlyAfterClosing.GetValueOrDefault(0) > 0) YearlyRepetition = "YearlyAfterClosing";
                else YearlyRepetition = "YearlyDayInMonth";

                // A positive EndAfter takes precedence over an end date; with neither, the end is
                // unlimited.
                if (t.EndAfter.GetValueOrDefault(0) > 0) RepetitionEnd = "count";
                else if (t.EndDate != null) RepetitionEnd = "date";
                else RepetitionEnd = "unlimited";

                // Runs its own query in a separate scope; the result is 0 when the template has no
                // SLA value.
                SlaId = GetSlaIdSetOnTemplate(id);

                Name = t.Name;
                HdSectionId = t.HdSectionId;
                Planning = t.Planning;

                // Non-planned templates stop here. The form then keeps the today-based defaults
                // along with the choice strings computed above.
                if (!Planning) return;

                UserId = t.UserId;
                StartDate = t.StartDate;
                // Only the end value matching RepetitionEnd is copied.
                if (RepetitionEnd == "count") EndAfter = t.EndAfter;
                else if (RepetitionEnd == "date") EndDate = t.EndDate;
                Daily = t.Daily;

                if (Daily)
                {
                    // Each sub-option copies just its own value. DailyEveryWeekday is recomputed
                    // from the choice string rather than copied.
                    if (DailyRepetition=="DailyEveryXDays") DailyEveryXDays = t.DailyEveryXDays;
                    DailyEveryWeekday = (DailyRepetition == "DailyEveryWeekday");
                    if (DailyRepetition == "DailyAfterClosing") DailyAfterClosing = t.DailyAfterClosing;
                }

                Weekly = t.Weekly;

                if (Weekly)
                {
                    // The interval and all seven weekday boxes are copied together, replacing the
                    // single box ticked by SetDefaults.
                    if (WeeklyRepetition == "WeeklyEveryXDays")
                    {
                        WeeklyEveryXDays = t.WeeklyEveryXDays;
                        WeeklyMonday = t.WeeklyMonday;
                        WeeklyTuesday = t.WeeklyTuesday;
                        WeeklyWednesday = t.WeeklyWednesday;
                        WeeklyThursday = t.WeeklyThursday;
                        WeeklyFriday = t.WeeklyFriday;
                        WeeklySaturday = t.WeeklySaturday;
                        WeeklySunday = t.WeeklySunday;
                    }
                    else WeeklyAfterClosing = t.WeeklyAfterClosing;
                }

                Monthly = t.Monthly;

                if (Monthly)
                {
                    if (MonthlyRepetition == "MonthlyDayInMonth")
                    {
                        MonthlyDayInMonth = t.MonthlyDayInMonth;
                        MonthlyDayInMonthEveryXMonths = t.MonthlyDayInMonthEveryXMonths;
                    }
                    if (MonthlyRepetition == "MonthlyDayInWeek")
                    {
                        MonthlyEveryXDayInWeek = t.MonthlyEveryXDayInWeek;
                        MonthlyDayInWeek = t.MonthlyDayInWeek;
                        MonthlyDayInWeekEveryXMonths = t.MonthlyDayInWeekEveryXMonths;
                    }
                    else MonthlyAfterClosing = t.MonthlyAfterClosing;
                }

                Yearly = t.Yearly;

                if (Yearly)
                {
                    // These returns end LoadStuff early. Nothing follows the yearly block, so they
                    // only skip the after-closing assignment.
                    if (YearlyRepetition == "YearlyDayInMonth")
                    {
                        YearlyDayInMonth = t.YearlyDayInMonth;
                        YearlyDayInMonthOnMonth = t.YearlyDayInMonthOnMonth;
                        return;
                    }
                    if (YearlyRepetition == "YearlyDayInWeek")
                    {
                        YearlyEveryXDayInWeek = t.YearlyEveryXDayInWeek;
                        YearlyDayInWeek = t.YearlyDayInWeek;
                        YearlyDayInWeekOnMonth = t.YearlyDayInWeekOnMonth;
                        return;
                    }
                    YearlyAfterClosing = t.YearlyAfterClosing;
                }
            }
        }

        /// <summary>
        /// Looks up the template's default value for the column named liHdTicketSlaId.
        /// QueryFirstOrDefault yields null when no row matches, and a null result becomes 0.
        /// </summary>
        private int GetSlaIdSetOnTemplate(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                var res = scope.Connection.QueryFirstOrDefault<int?>(@"
                            select DefaultValue from TicketTemplateColumnValue TTCV 
left join tColumn T on T.iColumnId = TTCV.ColumnId 
where T.sColumn = 'liHdTicketSlaId' and TTCV.TicketTemplateId = @id", new { id }, scope.Transaction);

                return res.HasValue ? res.Value : 0;
            }
        }

        /// <summary>
        /// Must run before Execute, because it sets the four kind flags plus StartDate and EndDate,
        /// which Execute and IsPlanningChanged read. Errors go into the supplied ModelState;
        /// invalid input throws nothing and writes nothing.
        /// </summary>
        public void Validate(ModelStateDictionary ModelState)
        {
            // Exactly one flag is true when RepetitionMethod is one of the four known strings;
            // otherwise all four are false.
            Daily = (RepetitionMethod == "daily");
            Weekly = (RepetitionMethod == "weekly");
            Monthly = (RepetitionMethod == "monthly");
            Yearly = (RepetitionMethod == "yearly");

            StartDate = CustomStartDate.Value;
            EndDate = CustomEndDate.Value;

            // A template without planning gets none of these checks, and Execute clears its
            // schedule fields.
            if (Planning)
            {
                //pokud se jedna o plánování, tak musím dát potřebné hodnoty i required v hodnotách
                if (UserId == null) ModelState.AddModelError("UserId", Resources.Localization.ChooseRequester);

                if (Daily && DailyRepetition == "DailyEveryXDays" && !DailyEveryXDays.HasValue)
                    ModelState.AddModelError("DailyEveryXDays", Resources.Localization.InvalidValue);

                if (Daily && DailyRepetition == "DailyAfterClosing" && !DailyAfterClosing.HasValue)
                    ModelState.AddModelError("DailyAfterClosing", Resources.Localization.InvalidValue);

                if (Weekly && WeeklyRepetition == "WeeklyEveryXDays" && !WeeklyEveryXDays.HasValue)
                    ModelState.AddModelError("WeeklyEveryXDays", Resources.Localization.InvalidValue);

                if (Weekly && WeeklyRepetition == "WeeklyAfterClosing" && !WeeklyAfterClosing.HasValue)
                    ModelState.AddModelError("WeeklyAfterClosing", Resources.Localization.InvalidValue);

                // Null counts as 0 and so fails the 1 to 31 range check.
                if (Monthly && MonthlyRepetition == "MonthlyDayInMonth" && (MonthlyDayInMonth.GetValueOrDefault(0) > 31 || MonthlyDayInMonth.GetValueOrDefault(0) < 1))
                    ModelState.AddModelError("MonthlyDayInMonth", Resources.Localization.InvalidValue);

                if (Monthly && MonthlyRepetition == "MonthlyDayInMonth" && !MonthlyDayInMonthEveryXMonths.HasValue)
                    ModelState.AddModelError("MonthlyDayInMonthEveryXMonths", Resources.Localization.InvalidValue);

                if (Monthly && MonthlyRepetition == "MonthlyDayInWeek" && !MonthlyDayInWeekEveryXMonths.HasValue)
                    ModelState.AddModelError("MonthlyDayInWeekEveryXMonths", Resources.Localization.InvalidValue);

                if (Monthly && MonthlyRepetition == "MonthlyAfterClosing" && !MonthlyAfterClosing.HasValue)
                    ModelState.AddModelError("MonthlyAfterClosing", Resources.Localization.InvalidValue);

                // Builds a real date to test the month and day pair. Month 2 with day 30 throws
                // and adds the error, and a null month or day becomes 0 and throws as well. The
                // fixed year is not a leap year, so February 29 is rejected too.
                if (Yearly && YearlyRepetition == "YearlyDayInMonth")
                {
                    try
                    {
                        int year = 2017;
                        var date = new DateTime(
                            year,
                            YearlyDayInMonthOnMonth.GetValueOrDefault(0),
                            YearlyDayInMonth.GetValueOrDefault(0)
                        );
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        ModelState.AddModelError("YearlyDayInMonth", Resources.Localization.InvalidValue);
                    }
                }

                if (Yearly && YearlyRepetition == "YearlyAfterClosing" && !YearlyAfterClosing.HasValue)
                    ModelState.AddModelError("YearlyAfterClosing", Resources.Localization.InvalidValue);

                // A missing start date, or one earlier than 24 hours before now in UTC, is
                // rejected only when the schedule differs from the stored row. An unchanged
                // schedule that started long ago can therefore be saved again.
                if (!StartDate.HasValue || StartDate.Value < DateTime.UtcNow.AddDays(-1))
                {
                    using (var scope = ConnectionScope.Get())
                    {
                        // Reads the row fresh, so the comparison is against what is stored now,
                        // not against the values the form was loaded with.
                        TicketTemplate t = scope.Connection.Get<TicketTemplate>(id);
                        if (IsPlanningChanged(t))
                        {
                            ModelState.AddModelError("CustomStartDate", Resources.Localization.InvalidStartDate);
                            // Recorded on the model as well as in ModelState.
                            CustomStartDateValid = false;
                        }
                    }
                }

                if (RepetitionEnd == "count" && !EndAfter.HasValue)
                    ModelState.AddModelError("EndAfter", Resources.Localization.InvalidValue);

                if (RepetitionEnd == "date" && !EndDate.HasValue)
                    ModelState.AddModelError("CustomEndDate", Resources.Localization.InvalidValue);
            }
        }

        /// <summary>
        /// Returns true if any schedule field, taken as Execute would store it, differs from the
        /// stored row. Nullable fields compare equal when both are null. Name, UserId and
        /// HdSectionId are not compared, so changing them does not reset progress.
        /// </summary>
        private bool IsPlanningChanged(TicketTemplate t)
        {
            // Each kind counts only when Planning is on, mirroring Execute, which stores Planning
            // && kind.
            bool daily = Planning && Daily, weekly = Planning && Weekly, monthly = Planning && Monthly, yearly = Planning && Yearly;
            // The interval and weekday boxes belong only to the every-X-days weekly choice; for
            // any other choice they are compared against null or false.
            bool weeklyDays = weekly && WeeklyRepetition == "WeeklyEveryXDays";
            // Inactive model fields still hold defaults but compare equal. Example: a monthly
            // day-in-month row stores MonthlyAfterClosing as null. The model's expression for it
            // also yields null, even though MonthlyAfterClosing is 1 from SetDefaults.
            if (t.Planning == Planning &&
                t.StartDate == (Planning ? StartDate : null) &&
                t.EndDate == (Planning && RepetitionEnd == "date" ? EndDate : null) &&
                t.EndAfter == (Planning && RepetitionEnd == "count" ? EndAfter : null) &&
                t.Daily == daily &&
                t.DailyAfterClosing == (daily && DailyRepetition == "DailyAfterClosing" ? DailyAfterClosing : null) &&
                t.DailyEveryWeekday == (daily && DailyRepetition == "DailyEveryWeekday") &&
                t.DailyEveryXDays == (daily && DailyRepetition == "DailyEveryXDays" ? DailyEveryXDays : null) &&
                t.Weekly == weekly &&
                t.WeeklyAfterClosing == (weekly && WeeklyRepetition == "WeeklyAfterClosing" ? WeeklyAfterClosing : null) &&
                t.WeeklyEveryXDays == (weeklyDays ? WeeklyEveryXDays : null) &&
                t.WeeklyFriday == (weeklyDays && WeeklyFriday) &&
                t.WeeklyMonday == (weeklyDays && WeeklyMonday) &&
                t.WeeklySaturday == (weeklyDays && WeeklySaturday) &&
                t.WeeklySunday == (weeklyDays && WeeklySunday) &&
                t.WeeklyThursday == (weeklyDays && WeeklyThursday) &&
                t.WeeklyTuesday == (weeklyDays && WeeklyTuesday) &&
                t.WeeklyWednesday == (weeklyDays && WeeklyWednesday) &&
                t.Monthly == monthly &&
                t.MonthlyAfterClosing == (monthly && MonthlyRepetition == "MonthlyAfterClosing" ? MonthlyAfterClosing : null) &&
                t.MonthlyDayInMonth == (monthly && MonthlyRepetition == "MonthlyDayInMonth" ? MonthlyDayInMonth : null) &&
                t.MonthlyDayInMonthEveryXMonths == (monthly && MonthlyRepetition == "MonthlyDayInMonth" ? MonthlyDayInMonthEveryXMonths : null) &&
                t.MonthlyDayInWeek == (monthly && MonthlyRepetition == "MonthlyDayInWeek" ? MonthlyDayInWeek : null) &&
                t.MonthlyDayInWeekEveryXMonths == (monthly && MonthlyRepetition == "MonthlyDayInWeek" ? MonthlyDayInWeekEveryXMonths : null) &&
                t.MonthlyEveryXDayInWeek == (monthly && MonthlyRepetition == "MonthlyDayInWeek" ? MonthlyEveryXDayInWeek : null) &&
                t.Yearly == yearly &&
                t.YearlyAfterClosing == (yearly && YearlyRepetition == "YearlyAfterClosing" ? YearlyAfterClosing : null) &&
                t.YearlyDayInMonth == (yearly && YearlyRepetition == "YearlyDayInMonth" ? YearlyDayInMonth : null) &&
                t.YearlyDayInMonthOnMonth == (yearly && YearlyRepetition == "YearlyDayInMonth" ? YearlyDayInMonthOnMonth : null) &&
                t.YearlyDayInWeek == (yearly && YearlyRepetition == "YearlyDayInWeek" ? YearlyDayInWeek : null) &&
                t.YearlyDayInWeekOnMonth == (yearly && YearlyRepetition == "YearlyDayInWeek" ? YearlyDayInWeekOnMonth : null) &&
                t.YearlyEveryXDayInWeek == (yearly && YearlyRepetition == "YearlyDayInWeek" ? YearlyEveryXDayInWeek : null)
            )
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Saves the schedule onto the stored row in one transaction. Name and HdSectionId keep
        /// their stored values, because the row is loaded and only Planning, UserId and the
        /// schedule fields are assigned.
        /// </summary>
        public void Execute()
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                try
                {
                    // Loaded inside the transaction, so the comparison and the update see the same
                    // row.
                    TicketTemplate t = scope.Connection.Get<TicketTemplate>(id, transaction: scope.Transaction);

                    // Must run before the assignments below, which would otherwise make the row
                    // equal to the model. A change clears the last creation date and the next date
                    // and sets the created count back to 0.
                    if (IsPlanningChanged(t))
                    {
                        t.LastTicketCreationDate = null;
                        t.NextDate = null;
                        t.TicketCreatedCount = 0;
                    }

                    // Every schedule field is written, with inactive ones forced to null or false.
                    // LoadStuff relies on this, since it recognises the stored choice by which
                    // fields are populated.
                    t.Planning = Planning;
                    t.UserId = Planning ? UserId : null;
                    // Reads the picker directly; after Validate this is the same value as
                    // StartDate, which IsPlanningChanged compared.
                    t.StartDate = Planning ? CustomStartDate.Value : null;

                    t.EndAfter = Planning && RepetitionEnd == "count" ? EndAfter : null;
                    t.EndDate = Planning && RepetitionEnd == "date" ? CustomEndDate.Value : null;

                    t.Daily = Planning && Daily;
                    // t.Daily already includes Planning, so each sub-field is cleared when
                    // planning is off; the same holds for the weekly, monthly and yearly blocks
                    // below.
                    t.DailyEveryXDays = t.Daily && DailyRepetition == "DailyEveryXDays" ? DailyEveryXDays : null;
                    t.DailyEveryWeekday = t.Daily && DailyRepetition == "DailyEveryWeekday";
                    t.DailyAfterClosing = t.Daily && DailyRepetition == "DailyAfterClosing" ? DailyAfterClosing : null;

                    t.Weekly = Planning && Weekly;
                    t.WeeklyEveryXDays = t.Weekly && WeeklyRepetition == "WeeklyEveryXDays" ? WeeklyEveryXDays : null;
                    t.WeeklyMonday = t.Weekly && WeeklyRepetition == "WeeklyEveryXDays" && WeeklyMonday;
                    t.WeeklyTuesday = t.Weekly && WeeklyRepetition == "WeeklyEveryXDays" && WeeklyTuesday;
                    t.WeeklyWednesday = t.Weekly && WeeklyRepetition == "WeeklyEveryXDays" && WeeklyWednesday;
                    t.WeeklyThursday = t.Weekly && WeeklyRepetition == "WeeklyEveryXDays" && WeeklyThursday;
                    t.WeeklyFriday = t.Weekly && WeeklyRepetition == "WeeklyEveryXDays" && WeeklyFriday;
                    t.WeeklySaturday = t.Weekly && WeeklyRepetition == "WeeklyEveryXDays" && WeeklySaturday;
                    t.WeeklySunday = t.Weekly && WeeklyRepetition == "WeeklyEveryXDays" && WeeklySunday;
                    t.WeeklyAfterClosing = t.Weekly && WeeklyRepetition == "WeeklyAfterClosing" ? WeeklyAfterClosing : null;

                    t.Monthly = Planning && Monthly;
                    t.MonthlyDayInMonth = t.Monthly && MonthlyRepetition == "MonthlyDayInMonth" ? MonthlyDayInMonth : null;
                    t.MonthlyDayInMonthEveryXMonths = t.Monthly && MonthlyRepetition == "MonthlyDayInMonth" ? MonthlyDayInMonthEveryXMonths : null;
                    t.MonthlyEveryXDayInWeek = t.Monthly && MonthlyRepetition == "MonthlyDayInWeek" ? MonthlyEveryXDayInWeek : null;
                    t.MonthlyDayInWeek = t.Monthly && MonthlyRepetition == "MonthlyDayInWeek" ? MonthlyDayInWeek : null;
                    t.MonthlyDayInWeekEveryXMonths = t.Monthly && MonthlyRepetition == "MonthlyDayInWeek" ? MonthlyDayInWeekEveryXMonths : null;
                    t.MonthlyAfterClosing = t.Monthly && MonthlyRepetition == "MonthlyAfterClosing" ? MonthlyAfterClosing : null;

                    t.Yearly = Planning && Yearly;
                    t.YearlyDayInMonth = t.Yearly && YearlyRepetition == "YearlyDayInMonth" ? YearlyDayInMonth : null;
                    t.YearlyDayInMonthOnMonth = t.Yearly && YearlyRepetition == "YearlyDayInMonth" ? YearlyDayInMonthOnMonth : null;
                    t.YearlyEveryXDayInWeek = t.Yearly && YearlyRepetition == "YearlyDayInWeek" ? YearlyEveryXDayInWeek : null;
                    t.YearlyDayInWeek = t.Yearly && YearlyRepetition == "YearlyDayInWeek" ? YearlyDayInWeek : null;
                    t.YearlyDayInWeekOnMonth = t.Yearly && YearlyRepetition == "YearlyDayInWeek" ? YearlyDayInWeekOnMonth : null;
                    t.YearlyAfterClosing = t.Yearly && YearlyRepetition == "YearlyAfterClosing" ? YearlyAfterClosing : null;

                    scope.Connection.Update(t, scope.Transaction);

                    scope.CommitTransaction();
                }
                catch (Exception)
                {
                    // Rolls back and rethrows, so no partial update is committed and the caller
                    // sees the original exception.
                    scope.RollbackTransaction();
                    throw;
                }
            }
        }
    }
}

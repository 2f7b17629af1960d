/*
 * Builds a one-day attendance summary for one person. The constructor stores the day's work
 * intervals sorted by start and the time offs sorted by date, picks a heading label and then calls
 * GetContent. GetContent reads the reported activity hours for the window between LastMidnight and
 * NextMidnight from tAct and compares them with the work time. From that it produces hh:mm labels,
 * a warning text and the out-of-tolerance flag, and then fills the display arrays. IntervalsLabel,
 * IntervalsNote and IntervalsId are parallel arrays that follow the sorted order of Intervals, and
 * timeOffsLabel follows the order of TimeOffs.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Dapper;

using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AttendanceIntervalsModel
    {
        public DateTime Day { get; set; }
        public int Id { get; set; }
        public int PersonId { get; set; }
        public int Tolerance { get; set; }
        public double WorkTime { get; set; }
        public double ReportTime { get; set; }
        public decimal UnreportTime { get; set; }
        public bool DoLink { get; set; }
        public DateTime LastMidnight { get; set; }
        public DateTime NextMidnight { get; set; }
        public bool CoverWithWorkLoad { get; set; }
        public bool InsertWork { get; set; }
        public bool InsertTimeOff { get; set; }
        public bool OutOfTolerance { get; set; }
        public string Holiday { get; set; }
        public string WorkTimeLabel { get; set; }
        public string ReportTimeLabel { get; set; }
        public string UnreportTimeLabel { get; set; }
        public string Warning { get; set; }
        public string WorkTimeOrOutOfWork { get; set; }

        public List<tWorkTime> Intervals { get; set; }
        public List<tTimeOff> TimeOffs { get; set; }
        public IEnumerable<tTimeOffKind> TimeOffKind { get; set; }
        public string[] timeOffsLabel { get; set; }
        public string[] IntervalsLabel { get; set; }
        public string[] IntervalsNote { get; set; }
        public int[] IntervalsId { get; set; }

        public AttendanceIntervalsModel()
        {
        }

        public AttendanceIntervalsModel(
            IEnumerable<tWorkTime> intervals,
            IEnumerable<tTimeOff> timeOffs,
            IEnumerable<tTimeOffKind> timeOffKind,
            DateTime day,
            int personId,
            double workTime,
            string holiday,
            bool doLink,
            DateTime lastMidnight,
            DateTime nextMidnight,
            bool coverWithWorkLoad,
            int tolerance,
            bool? insertWork = null)
        {
            Day = day;
            // Id is the day of the month, 1 to 31, so it is unique only within one month.
            Id = day.Day;
            PersonId = personId;
            WorkTime = workTime;
            Holiday = holiday;
            DoLink = doLink;
            // This sorting sets the order of the parallel label arrays that GetContent builds.
            Intervals = intervals.OrderBy(i => i.dStart).ToList();
            TimeOffs = timeOffs.OrderBy(i => i.dTimeOff).ToList();
            TimeOffKind = timeOffKind;
            Tolerance = tolerance;
            LastMidnight = lastMidnight;
            NextMidnight = nextMidnight;
            CoverWithWorkLoad = coverWithWorkLoad;

            // Null means AttendanceModel decides. An explicit value skips that call.
            if (insertWork == null)
            {
                InsertWork = AttendanceModel.CanInsertWork(PersonId);
            }
            else
            {
                InsertWork = (bool)insertWork;
            }

            // WorkTimeOrOutOfWork is still null here, and string concatenation treats null as
            // empty, so the result is just the chosen heading. It is the work-time text with a
            // colon when covered by workload, the out-of-workload and work-time texts with a colon
            // when not covered but workTime is positive, and otherwise only the out-of-workload
            // text with no colon.
            WorkTimeOrOutOfWork = WorkTimeOrOutOfWork + (CoverWithWorkLoad
                ? String.Format("{0}:", Resources.Localization.WorkTime)
                : (workTime > 0 ? String.Format("{0} {1}:", Resources.Localization.OutOfWorkLoad, Resources.Localization.WorkTime) : Resources.Localization.OutOfWorkLoad));

            GetContent();
        }

        public void GetContent()
        {
            using (ScopeInfo l_scope = ConnectionScope.Get())
            {
                //reportTime
                dynamic result = l_scope.Connection.Query(
                                 @"select isnull(sum(isnull(nActWorkHours,0)+isnull(nActTravelHours,0)),0) ReportTime 
from tAct where liActFromPersonId=@personId and dAct>=@dayStart and dAct<@dayEnd and dActRemoved is null",
                                 new { personId = PersonId, dayStart = LastMidnight, dayEnd = NextMidnight },
                                 l_scope.Transaction).FirstOrDefault();
                // The query sums work plus travel hours of activities that are not removed and
                // whose dAct falls in the half-open window from LastMidnight to NextMidnight. The
                // isnull wrapping makes a day with no activities return 0 instead of null.
                if (result != null)
                {
                    ReportTime = (double)result.ReportTime;
                }
                ReportTime = Math.Round(ReportTime, 2);
                // The whole hours and the fraction times 60 are formatted separately. For 1.33 the
                // parts are 1 and 19.8, which {1:00} rounds, giving "01:20".
                ReportTimeLabel = String.Format("{0:00}:{1:00}", (int)ReportTime, (ReportTime - (int)ReportTime) * 60);

                //workTime
                WorkTime = Math.Round(WorkTime * 60, 2);

                // By this point WorkTime has been multiplied by 60 and rounded to two decimals, so
                // an input of 0.125 becomes 7.5 and is labelled "07:30".
                if (CoverWithWorkLoad == false && WorkTime == 0)
                {
                    WorkTimeLabel = "";
                }
                else
                {
                    WorkTimeLabel = String.Format("{0:00}:{1:00}", (int)WorkTime, (WorkTime - (int)WorkTime) * 60);
                }
                // The sign shows the direction of the gap: a positive value means more time was
                // reported than worked.
                UnreportTime = (decimal)ReportTime - (decimal)WorkTime;
                // Between -1 and 0 the int cast truncates to 0, and "00" carries no sign, so a
                // minus is prepended: -0.5 gives "-00:30". At -1.5 the cast gives -1, which
                // formats as "-01", and the absolute fraction gives "30".
                if (UnreportTime < 0 && UnreportTime > -1)
                {
                    UnreportTimeLabel = String.Format("-{0:00}:{1:00}", (int)UnreportTime, Math.Abs((UnreportTime - (int)UnreportTime) * 60));
                }
                else
                {
                    UnreportTimeLabel = String.Format("{0:00}:{1:00}", (int)UnreportTime, Math.Abs((UnreportTime - (int)UnreportTime) * 60));
                }

                // For future days a warning is set only when either time is nonzero. When both are
                // zero, Warning stays null.
                if (this.Day.Date > DateTime.Now.Date)
                {
                    if (WorkTime != 0 || ReportTime != 0)
                    {
                        // Here the gap in minutes is truncated to an int before the comparison, so
                        // exactly one of the two texts is chosen. With Tolerance 10, a gap of 0.17
                        // gives 10.2, which truncates to 10, so it counts as within tolerance and
                        // gets the future-work text.
                        if ((int)Math.Abs(UnreportTime * 60) > this.Tolerance)
                        {
                            this.Warning = Resources.Localization.AttendanceUnreportedTimeWarning;
                        }
                        if ((int)Math.Abs(UnreportTime * 60) <= this.Tolerance)
                        {
                            this.Warning = Resources.Localization.AttendanceFutureWork;
                        }
                    }
                }
                else if (this.Day.Date <= DateTime.Now.Date)
                {
                    // For today and past days the gap is not truncated. With Tolerance 10, a gap
                    // of 0.17 gives 10.2, which is greater than 10, so the warning is set;
                    // otherwise Warning is an empty string.
                    this.Warning = (Math.Abs(WorkTime - ReportTime) * 60 > this.Tolerance) ? Resources.Localization.AttendanceUnreportedTimeWarning : "";
                }

                // This compares the gap in minutes against the same Tolerance.
                this.OutOfTolerance = Math.Abs(WorkTime - ReportTime) * 60 > this.Tolerance;
                this.InsertTimeOff = AttendanceModel.CanInsertTimeOff(PersonId);

                // Each array is sized to Intervals.Count so that every index matches one interval.
                // An empty list gives empty arrays.
                IntervalsLabel = new string[Intervals.Count];
                IntervalsNote = new string[Intervals.Count];
                IntervalsId = new int[Intervals.Count];

                if (Intervals.Count > 0)
                {
                    string line;
                    int cnt = 0;
                    foreach (tWorkTime item in Intervals)
                    {
                        line = "";
                        // A start before LastMidnight means the interval began on an earlier day,
                        // so the date is added in front of the time. The comparisons use the
                        // stored values, and conversion to local time is done only for display.
                        if (item.dStart < LastMidnight)
                        {
                            line += PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(item.dStart).ToString("d");
                            line += " " + PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(item.dStart).ToString("t");
                        }
                        else
                        {
                            line += PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(item.dStart).ToString("t");
                        }
                        line += " - ";
                        // When dStop is null, the lifted comparison is false, so open intervals go
                        // to the else branch.
                        if (item.dStop > NextMidnight)
                        {
                            if (item.dStop != null)
                            {
                                line += PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(item.dStop.Value).ToString("d");
                                line += " " + PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(item.dStop.Value).ToString("t");
                            }
                        }
                        else
                        {
                            if (item.dStop == null)
                            {
                                // An open interval keeps the line as built so far, ending in " - "
                                // with no stop time.
                                line = (!string.IsNullOrEmpty(line)) ? line : "";
                            }
                            else
                            {
                                line += PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(item.dStop.Value).ToString("t");
                            }
                        }
                        // cnt follows the foreach order, which keeps the three arrays aligned with
                        // Intervals.
                        IntervalsId[cnt] = item.iWorkTimeId;
                        IntervalsLabel[cnt] = line;
                        IntervalsNote[cnt] = item.mNotes;
                        cnt++;
                    }
                }

                timeOffsLabel = new string[TimeOffs.Count];
                if (TimeOffs.Count > 0)
                {
                    int cnt = 0;
                    string notes = "";
                    double half;

                    foreach (tTimeOff timeOff in TimeOffs)
                    {
                        // notes is reset on every pass so that one entry's notes do not carry over
                        // to the next.
                        if (!string.IsNullOrEmpty(timeOff.mNotes))
                        {
                            notes = "(" + timeOff.mNotes + ")";
                        }
                        else
                        {
                            notes = "";
                        }
                        // A half day counts as 0.5, otherwise 1.0. The {1:0.0} format renders
                        // these as "0.5" or "1.0".
                        half = timeOff.bHalf ? 0.5 : 1.0;

                        // This produces labels such as "Kind: 0.5 Day (notes)". The kind lookup
                        // dereferences the result of FirstOrDefault, so every time off's
                        // liTimeOffKindId must appear in TimeOffKind.
                        timeOffsLabel[cnt] = string.Format(
                            "{0}: {1:0.0} {2} {3}",
                            TimeOffKind.Where(r => r.iTimeOffKindId == timeOff.liTimeOffKindId).FirstOrDefault().sTimeOffKind,
                            half,
                            Resources.Localization.Day,
                            notes);
                        cnt++;
                    }
                }
            }
        }
    }
}

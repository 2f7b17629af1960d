/*
 * Holds an act's work time, travel time and travel distance. The two times are stored as "h:mm"
 * text, and TimeSpan properties parse and format that text. Constructors load the values from a
 * tAct or from hour counts. UpdateAct copies them onto one act, UpdateActs spreads them across
 * several acts in whole minutes and saves each one in the caller's transaction, and
 * SplitToMultipleTickets returns an evenly divided copy. Visible and ShowAutoTimeButton depend on
 * the current user from PersonPrincipal, and Hours separately checks whether a string converts to
 * a DateTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Dapper.Contrib.Extensions;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public static class Hours
    {
        /// <summary>
        /// Only checks whether Convert.ToDateTime throws for the current culture, and the formatted
        /// result is discarded. A null string converts to DateTime.MinValue, so it also returns
        /// true.
        /// </summary>
        public static bool Validate(string input)
        {
            try
            {
                Convert.ToDateTime(input).ToString("HH:mm");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class WorkTimeCostModel
    {
        private double? travelDistance;

        /// <summary>
        /// The date of the Act. If empty, the System.DateTime.Today is used.
        /// </summary>
        public DateTime? Date { get; set; }

        public string WorkTimeText { get; set; }

        public string TravelTimeText { get; set; }

        public bool DontCharge { get; set; }

        public bool? ShowOnlyNoCharge { get; set; }

        public int? ActId { get; set; }

        /// <summary>
        /// Distance in Kilometers. Single value per request. If multiple requests are selected, this
        /// distance will be split evenly. See the SplitToMultipleTickets method below.
        /// </summary>
        public double? TravelDistance
        {
            // Reads are rounded to two decimals with midpoints going away from zero; for example,
            // 3.14159 reads as 3.14. Validate checks the unrounded field.
            get { return travelDistance.HasValue ? Math.Round(travelDistance.Value, 2, MidpointRounding.AwayFromZero) : (double?)null; }
            // Zero is stored as null, so a zero distance reads back as "no distance".
            set { travelDistance = value == 0 ? null : value; }
        }

        /// <summary>
        /// Round-trips through WorkTimeText. Assigning a span keeps only whole minutes, because
        /// Format drops seconds.
        /// </summary>
        public TimeSpan? WorkTime
        {
            get
            {
                return Parse(WorkTimeText);
            }
            set
            {
                if (value.HasValue)
                {
                    WorkTimeText = Format(value.Value);
                }
                else
                {
                    WorkTimeText = null;
                }
            }
        }

        public TimeSpan? TravelTime
        {
            get
            {
                return Parse(TravelTimeText);
            }
            set
            {
                if (value.HasValue)
                {
                    TravelTimeText = Format(value.Value);
                }
                else
                {
                    TravelTimeText = null;
                }
            }
        }

        /// <summary>
        /// Hours are not capped at 24. A span of 1 day, 2 hours and 5 minutes gives 26 + 2 = ...
        /// more precisely 1×24 + 2 = 26, written as "26:05". Seconds and smaller units are dropped.
        /// </summary>
        public static string Format(TimeSpan span)
        {
            return $"{(span.Days * 24) + span.Hours}:{span.ToString("mm")}";
        }

        /// <summary>
        /// Accepts either plain minutes ("90") or hours and minutes ("1:30"), digits only.
        /// </summary>
        static Regex _parser = new Regex("^(?:(?<hours>[0-9]+):)?(?<mins>[0-9]+)$");

        /// <summary>
        /// Empty text and text that fails the pattern both give null. "90" has no hours group, so
        /// it becomes TimeSpan(0, 90, 0), which is 1:30. Digit runs that overflow Int32.Parse or
        /// the TimeSpan constructor throw inside the try and also give null.
        /// </summary>
        private static TimeSpan? Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            try
            {
                var match = _parser.Match(text);
                if (match.Success)
                {
                    var hours = match.Groups["hours"].Success ? Int32.Parse(match.Groups["hours"].Value) : 0;
                    var mins = match.Groups["mins"].Success ? Int32.Parse(match.Groups["mins"].Value) : 0;
                    var span = new TimeSpan(hours, mins, 0);
                    return span;
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Empty text counts as valid because it means no value. Only non-empty text that fails
        /// Parse, or a negative stored distance, fails.
        /// </summary>
        public bool Validate()
        {
            if (!string.IsNullOrEmpty(WorkTimeText) && !Parse(WorkTimeText).HasValue)
                return false;

            if (!string.IsNullOrEmpty(TravelTimeText) && !Parse(TravelTimeText).HasValue)
                return false;

            if (travelDistance.HasValue && travelDistance < 0)
                return false;

            return true;
        }

        /// <summary>
        /// Runs the same checks as Validate but throws a ValidationException keyed to the failing
        /// form field instead of returning false.
        /// </summary>
        public bool TryValidate()
        {
            if (!string.IsNullOrEmpty(WorkTimeText) && !Parse(WorkTimeText).HasValue)
                throw new ValidationException("Cost.WorkTimeText", Resources.Localization.InvalidCostFormat);

            if (!string.IsNullOrEmpty(TravelTimeText) && !Parse(TravelTimeText).HasValue)
                throw new ValidationException("Cost.TravelTimeText", Resources.Localization.InvalidCostFormat);

            if (travelDistance.HasValue && travelDistance < 0)
                throw new ValidationException("Cost.travelDistance", Resources.Localization.InvalidFormat);

            return true;
        }

        public WorkTimeCostModel()
        {
            DontCharge = false; // Automatically charging work and travel time
            Date = DateTime.Today;
        }

        /// <summary>
        /// Copies hour counts from the act. For example, 1.5 travel hours becomes "1:30". The act
        /// date is mapped to the user's local date. For a null act or an iActId of 0 or less, every
        /// property keeps its default, including a null Date, unlike the parameterless constructor.
        /// </summary>
        public WorkTimeCostModel(tAct act)
        {
            if (act != null)
            {
                if (act.iActId > 0)
                {
                    TravelTime = act.nActTravelHours.HasValue ? TimeSpan.FromHours(act.nActTravelHours.Value) : (TimeSpan?)null;
                    WorkTime = act.nActWorkHours.HasValue ? TimeSpan.FromHours(act.nActWorkHours.Value) : (TimeSpan?)null;
                    TravelDistance = act.nActTravelKm;
                    DontCharge = act.bNoCharge;
                    // Map date from Act (stored as UTC) to user-local Date for UI and persistence
                    Date = act.dAct.ToUserLocal().Date;
                    ActId = act.iActId;
                }
            }
        }

        /// <summary>
        /// Leaves Date null and DontCharge false. A zero distance is stored as null by the
        /// TravelDistance setter.
        /// </summary>
        public WorkTimeCostModel(double? workTime, double? travelTime, double? travelDistance)
        {
            TravelTime = travelTime.HasValue ? TimeSpan.FromHours(travelTime.Value) : (TimeSpan?)null;
            WorkTime = workTime.HasValue ? TimeSpan.FromHours(workTime.Value) : (TimeSpan?)null;
            TravelDistance = travelDistance;
        }

        /// <summary>
        /// ShowOnlyNoCharge set to true shows the model regardless of the user's roles. Otherwise
        /// the result depends on the current user's WorkTime global role.
        /// </summary>
        public bool Visible
        {
            get
            {
                if (ShowOnlyNoCharge.HasValue && ShowOnlyNoCharge.Value)
                    return true;

                return PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(GlobalRoles.WorkTime, true);
            }
        }

        public bool ShowAutoTimeButton
        {
            get { return PersonPrincipal.Current.LocalIdentity.Details.IsWorking(); }
        }

        /// <summary>
        /// Only sets the act's fields; it does not save the act. Text "1:30" becomes 1.5 hours, and
        /// missing values become null.
        /// </summary>
        public void UpdateAct(tAct act)
        {
            act.nActTravelHours = TravelTime.HasValue ? TravelTime.Value.TotalHours : (double?)null;
            act.nActWorkHours = WorkTime.HasValue ? WorkTime.Value.TotalHours : (double?)null;
            act.nActTravelKm = TravelDistance;
            act.bNoCharge = DontCharge;    
        }

        /// <summary>
        /// An empty list returns at once, and a null list makes Any throw. Each act gets the
        /// remaining total divided by the acts not yet handled, rounded to whole minutes, and the
        /// last act gets whatever remains, so the shares add up to the total. For example, 30
        /// minutes over 4 acts gives 7.5→8, 22/3→7, 15/2→7.5→8, then 7.
        /// </summary>
        public void UpdateActs(ScopeInfo scope, List<tAct> acts)
        {
            if (!acts.Any())
                return;

            double? workTime = WorkTime.HasValue ? WorkTime.Value.TotalHours : (double?)null;
            double? travelTime = TravelTime.HasValue ? TravelTime.Value.TotalHours : (double?)null;
            double? travelDistance = TravelDistance.HasValue ? TravelDistance.Value : (double?)null;

            // Decremented only after each act is saved, so on each pass it counts the current act
            // and all acts still to come.
            int actsRemain = acts.Count;
            for (int i = 0; i < acts.Count; i++)
            {
                tAct act = acts[i];
                double amount;

                if (workTime.HasValue)
                {
                    amount = RoundToMin(workTime.Value / actsRemain);
                    workTime -= amount;
                    act.nActWorkHours = amount;
                }
                else
                {
                    act.nActWorkHours = null;
                }

                if (travelTime.HasValue)
                {
                    amount = RoundToMin(travelTime.Value / actsRemain);
                    travelTime -= amount;
                    act.nActTravelHours = amount;
                }
                else
                {
                    act.nActTravelHours = null;
                }

                if (travelDistance.HasValue)
                {
                    // Distance is not rounded. For example, 10 km over 3 acts gives about 3.33 km
                    // each.
                    amount = travelDistance.Value / actsRemain;
                    travelDistance -= amount;
                    act.nActTravelKm = amount;
                }
                else
                {
                    act.nActTravelKm = null;
                }

                act.bNoCharge = DontCharge;

                // Each act is written in the scope's transaction, so committing or rolling back is
                // left to the owner of the scope.
                scope.Connection.Update(act, scope.Transaction);
                actsRemain--;
            }
        }

        /// <summary>
        /// Converts hours to minutes and rounds a fraction of 0.5 or more up. For example, 0.125 h
        /// is 7.5 minutes, which becomes 8 and returns 8/60 h.
        /// </summary>
        private double RoundToMin(double dTime)
        {
            double dMinutes = dTime * 60;
            int nMinutes = (int)dMinutes;
            return ((dMinutes - nMinutes) >= 0.5 ? nMinutes + 1 : nMinutes) / 60d;
        }

        /// <summary>
        /// Looks up the ticket's starting act in its own connection scope, which is disposed before
        /// the act is loaded and saved. FirstOrDefault always overwrites the initial -1, and yields
        /// 0 when no ticket row matches.
        /// </summary>
        public void UpdateTicket(int ticketId)
        {
            int nActId = -1;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                nActId = scope.Connection.Query<int>(@"SELECT liHdTicketStartingActId
									FROM tHdTicket
									WHERE iHdTicketId = @id 
									", new
                {
                    id = ticketId
                }, transaction: scope.Transaction).FirstOrDefault();
            }

            tAct act = tAct.Get(nActId);
            UpdateAct(act);
            act.Update();
        }

        /// <summary>
        /// Only the two times, the distance and the no-charge flag are carried over. Date and ActId
        /// are not copied.
        /// </summary>
        public API.SD.Model.CostModel ToApiCostModel()
        {
            return new API.SD.Model.CostModel()
            {
                TravelTime = TravelTime,
                WorkTime = WorkTime,
                TravelDistance = TravelDistance,
                DontCharge = DontCharge
            };
        }

        /// <summary>
        /// Split current work/travel time evenly among multiple tickets.
        /// </summary>
        /// <param name="ticketCount">Number of tickets</param>
        /// <returns>Work/travel time for a single ticket</returns>
        public WorkTimeCostModel SplitToMultipleTickets(int ticketCount)
        {
            // Unlike UpdateActs, the shares are not rounded here. Assigning them through the
            // TimeSpan setters truncates each to whole minutes, so 1 hour over 7 tickets (about
            // 8.57 minutes) becomes "0:08". ticketCount must be above zero when a time is set,
            // because dividing by zero gives an infinite or NaN hour count that TimeSpan.FromHours
            // rejects.
            var workTime = WorkTime.HasValue ? WorkTime.Value.TotalHours : (double?)null;
            var travelTime = TravelTime.HasValue ? TravelTime.Value.TotalHours : (double?)null;
            var travelDistance = this.TravelDistance;

            return new WorkTimeCostModel()
            {
                WorkTime = workTime.HasValue ? TimeSpan.FromHours(workTime.Value / ticketCount) : (TimeSpan?)null,
                TravelTime = travelTime.HasValue ? TimeSpan.FromHours(travelTime.Value / ticketCount) : (TimeSpan?)null,
                TravelDistance = travelDistance.HasValue ? travelDistance.Value / ticketCount : (double?)null,
                DontCharge = this.DontCharge,
            };
        }
    }
}

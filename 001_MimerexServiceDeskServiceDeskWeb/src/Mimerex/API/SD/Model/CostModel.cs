using System;

namespace Mimerex.API.SD.Model
{
    /// <summary>
    /// Work and travel recorded with an act; written to the act's nActWorkHours, nActTravelHours,
    /// nActTravelKm and bNoCharge and added to the ticket's totals.
    /// </summary>
    public class CostModel
    {
        public TimeSpan? WorkTime { get; set; }
        public TimeSpan? TravelTime { get; set; }
        public double? TravelDistance { get; set; }
        public bool DontCharge { get; set; }
    }
}

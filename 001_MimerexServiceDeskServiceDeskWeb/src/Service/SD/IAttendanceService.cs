using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD
{
    /// <summary>
    /// Attendance and break tracking for a person.
    /// </summary>
    public interface IAttendanceService
    {
        /// <summary>
        /// Check if attendance is on break
        /// </summary>
        bool IsBreakOn(int personId);

        /// <summary>
        /// Gets list of available to pick break reasons
        /// </summary>
        IEnumerable<string> GetBreakReasons();

        /// <summary>
        /// Check if attendance of any type is on
        /// </summary>
        bool IsAttendanceOn(int personId);

        /// <summary>
        /// Stop on-going break
        /// </summary>
        void StopBreak(int personId);

        /// <summary>
        /// Finishes current interval and starts a new one
        /// </summary>
        void FinishCurrentIntervalAndStartNew(int personId, string note);

        /// <summary>
        /// Check if break reasons are enabled
        /// </summary>
        bool AreBreaksEnabled();

        /// <summary>
        /// Shows Start Break button
        /// </summary>
        bool ShowStartBreak(int personId);
    }
}

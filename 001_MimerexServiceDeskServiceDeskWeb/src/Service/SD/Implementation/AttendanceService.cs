/*
 * Wraps attendance repository calls that decide when a person's current attendance interval may be
 * closed and a new one opened, and whether the start-break option should show. Breaks count as
 * enabled only when the repository returns at least one break reason.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation
{
    public class AttendanceService : IAttendanceService
    {
        private IAttendanceRepository attendanceRepository = new AttendanceRepository();

        public bool AreBreaksEnabled()
        {
            return GetBreakReasons().Any();
        }

        public void FinishCurrentIntervalAndStartNew(int personId, string note)
        {
            // A non-empty note starts a new interval only while no break is on, while an empty or
            // null note passes whenever breaks are enabled and attendance is on.
            if (AreBreaksEnabled() && IsAttendanceOn(personId) && (string.IsNullOrEmpty(note) || !IsBreakOn(personId)))
                this.attendanceRepository.FinishCurrentIntervalAndStartNew(personId, note);
        }

        public IEnumerable<string> GetBreakReasons()
        {
            return this.attendanceRepository.GetBreakReasons();
        }

        public bool IsAttendanceOn(int personId)
        {
            return this.attendanceRepository.IsAttendanceOn(personId);
        }

        public bool IsBreakOn(int personId)
        {
            return this.attendanceRepository.IsBreakOn(personId);
        }

        public bool ShowStartBreak(int personId)
        {
            return IsAttendanceOn(personId) && !IsBreakOn(personId);
        }

        public void StopBreak(int personId)
        {
            // A null note takes the branch that ignores the break state.
            FinishCurrentIntervalAndStartNew(personId, null);
        }
    }
}

/*
 * Declares per-person attendance and break checks, break reasons as strings, and a call that
 * closes the current interval and opens a new one with a note.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface IAttendanceRepository
    {
        bool IsBreakOn(int personId);

        IEnumerable<string> GetBreakReasons();

        bool IsAttendanceOn(int personId);

        void FinishCurrentIntervalAndStartNew(int personId, string note);
    }
}

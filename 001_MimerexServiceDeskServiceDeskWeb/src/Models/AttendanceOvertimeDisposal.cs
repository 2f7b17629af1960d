/*
 * Decides what the logged-in user may do with one person's overtime disposals and prepares the
 * grid that lists them. The constructor builds and loads the grid, then copies in the person id
 * and the add permission, which the grid carries through its callbacks. Both permission checks
 * query the PersonManager table through the ambient connection scope.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AttendanceOvertimeDisposal
    {
        public int PersonId { get; set; }

        public AttendanceOvertimeDisposalGrid grid { get; set; }

        public int? AttendancePersonId { get; set; }

        public int? AttendanceMonth { get; set; }

        public int? AttendanceYear { get; set; }

        public string AttendanceTab { get; set; }


        public AttendanceOvertimeDisposal(int personId)
        {
            this.PersonId = personId;

            grid = new AttendanceOvertimeDisposalGrid();
            // LoadState runs while the new grid's PersonId is still 0; the id is assigned only
            // afterwards.
            grid.LoadState();
            grid.PersonId = personId;
            grid.CanAddOvertimeDisposal = this.CanAddOvertimeDisposal();
        }

        /// <summary>
        /// The user may always see their own record; for anyone else the user must appear as a
        /// manager of that person at any distance. FirstOrDefault yields false if the query returns
        /// no row.
        /// </summary>
        public bool CanSeeOvertimeDisposal()
        {
            if (PersonId == PersonPrincipal.Current.LocalIdentity.Details.iPersonId)
            {
                return true;
            }

            using (ScopeInfo cs = ConnectionScope.Get())
            {
                return cs.Connection.Query<bool>(
                    @"
                        SELECT Access = CAST(CASE WHEN @CurrentPersonId IN (SELECT ManagerPersonId FROM PersonManager WHERE EmployeePersonId = @PersonId) THEN 1 ELSE 0 END AS bit)
                    ",
                    new { CurrentPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId, PersonId = PersonId }, cs.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Stricter than viewing: for another person the user must be a direct manager (Distance =
        /// 1). For themselves, the user qualifies only if they appear in PersonManager as nobody's
        /// employee. Example: a user with no employee row gets true for themselves, while one
        /// listed under any manager gets false unless they also directly manage themselves.
        /// </summary>
        public bool CanAddOvertimeDisposal()
        {
            using (ScopeInfo cs = ConnectionScope.Get())
            {
                bool CanSelfDispose = false;

                var CanOtherDispose = cs.Connection.Query<bool>(
                        @"
                        SELECT Access = CAST(
                            CASE WHEN @CurrentPersonId IN (
							SELECT ManagerPersonId FROM PersonManager 
							WHERE (EmployeePersonId = @PersonId) AND (PersonManager.Distance = 1)) 
                        THEN 1 ELSE 0 END AS bit)",
                        new { CurrentPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId, PersonId = PersonId }, cs.Transaction).FirstOrDefault();

                if (PersonPrincipal.Current.LocalIdentity.Details.iPersonId == PersonId)
                {
                    CanSelfDispose = cs.Connection.Query<bool>(
                        @"
                        SELECT Access = CAST(
                            CASE WHEN @CurrentPersonId NOT IN (
							SELECT EmployeePersonId FROM PersonManager)
                        THEN 1 ELSE 0 END AS bit)",
                        new { CurrentPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId, PersonId = PersonId }, cs.Transaction).FirstOrDefault();
                }

                return CanOtherDispose || CanSelfDispose;
            }
        }
    }
}

// Stand-in for the maker's licence component (see ActivationKey.cs): the Service Desk licence counting
// both users and solvers.
using System;

namespace Mimerex.ActivationKey.Modules
{
    public class ServiceDeskCombinedLicense : LicenseModule
    {
        private readonly int userCount;
        private readonly int solverCount;

        public ServiceDeskCombinedLicense(bool timeLimited, DateTime moduleDate, int userCount, int solverCount)
            : base((int)enModules.ServiceDeskCombinedLicense, timeLimited, moduleDate)
        {
            this.userCount = userCount;
            this.solverCount = solverCount;
        }

        public int GetUserCount()
        {
            return userCount;
        }

        public int GetSolverCount()
        {
            return solverCount;
        }
    }
}

// Stand-in for the maker's licence component (see ActivationKey.cs): the Service Desk licence, counting
// users or solvers.
using System;

namespace Mimerex.ActivationKey.Modules
{
    public class ServiceDeskLicense : LicenseModule
    {
        public enum SDActivationTypes
        {
            OnlyUsers,
            OnlySolvers,
            UsersSubscription,
            SolversSubscription,
        }

        private readonly SDActivationTypes activationType;
        private readonly int objectCount;

        public ServiceDeskLicense(bool timeLimited, DateTime moduleDate, SDActivationTypes activationType, int objectCount)
            : base((int)enModules.ServiceDesk, timeLimited, moduleDate)
        {
            this.activationType = activationType;
            this.objectCount = objectCount;
        }

        public SDActivationTypes GetActivationType()
        {
            return activationType;
        }

        /// <summary>
        /// The number of users or of solvers, as the activation type says.
        /// </summary>
        public int GetObjectCount()
        {
            return objectCount;
        }
    }
}

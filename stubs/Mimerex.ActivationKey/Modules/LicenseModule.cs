// Stand-in for the maker's licence component (see ActivationKey.cs): a licensed module as a validated key
// describes it. The stand-in validates no key, so it never makes one.
using System;

namespace Mimerex.ActivationKey.Modules
{
    public class LicenseModule
    {
        private readonly int moduleNo;
        private readonly bool timeLimited;
        private readonly DateTime moduleDate;

        public LicenseModule(int moduleNo, bool timeLimited, DateTime moduleDate)
        {
            this.moduleNo = moduleNo;
            this.timeLimited = timeLimited;
            this.moduleDate = moduleDate;
        }

        public int GetModuleNo()
        {
            return moduleNo;
        }

        /// <summary>
        /// Whether the module is valid only until its module date.
        /// </summary>
        public bool GetTimeLimited()
        {
            return timeLimited;
        }

        public DateTime GetModuleDate()
        {
            return moduleDate;
        }

        /// <summary>
        /// The module date of a time-limited module, null otherwise.
        /// </summary>
        public DateTime? GetExpirationDate()
        {
            return timeLimited ? moduleDate : (DateTime?)null;
        }
    }
}

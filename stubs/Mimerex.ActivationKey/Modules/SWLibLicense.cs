// Stand-in for the maker's licence component (see ActivationKey.cs): the software library licence.
using System;

namespace Mimerex.ActivationKey.Modules
{
    public class SWLibLicense : LicenseModule
    {
        public SWLibLicense(bool timeLimited, DateTime moduleDate)
            : base((int)enModules.SWLib, timeLimited, moduleDate)
        {
        }
    }
}

// Stand-in for the maker's licence component (see ActivationKey.cs): the Asset Management licence.
using System;

namespace Mimerex.ActivationKey.Modules
{
    public class AssetLicense : LicenseModule
    {
        private readonly int computerCount;
        private readonly int otherObjectCount;

        public AssetLicense(bool timeLimited, DateTime moduleDate, int computerCount, int otherObjectCount)
            : base((int)enModules.AssetManagement, timeLimited, moduleDate)
        {
            this.computerCount = computerCount;
            this.otherObjectCount = otherObjectCount;
        }

        public int GetComputerCount()
        {
            return computerCount;
        }

        public int GetOtherObjectCount()
        {
            return otherObjectCount;
        }
    }
}

using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>A software licence (its primary product, count, kind and type, validity).</summary>
    [Table("tblLicHist")]
    public class tblLicHist
    {
        /// <summary>
        /// What one licence counts (LicKindId). The licence grids count user licences by 2 and
        /// core licences by 5 and every other kind per device.
        /// </summary>
        public enum LicenseKind
        {
            Device = 1,
            User = 2,
            PerUser = User,
            Connection = 3,
            Processor = 4,
            Core = 5,
            /// <summary>Each assignment carries its own count (tblLicHistItem.LicensesCount).</summary>
            PerComputer = 6,
            PerCompany = PerComputer
        }

        /// <summary>
        /// LicTypeId. The licence grids treat 2 (unlimited volume) and 3 (floating) as licences
        /// that may be assigned any number of times.
        /// </summary>
        public enum LicenseType
        {
            Normal = 1,
            Overal = 2,
            Unlimited = Overal,
            Floating = 3,
            OEM = 4,
            Subscription = 5,
            Free = 6
        }

        [Key]
        public virtual int intLicHistId { get; set; }
        public virtual int lintProductId { get; set; }
        public virtual int? OrganizationNodeId { get; set; }
        public virtual int? LicTypeId { get; set; }
        public virtual int LicKindId { get; set; }
        public virtual int? LicenseCount { get; set; }
        public virtual string txtLicName { get; set; }
        public virtual string txtMemo { get; set; }
        public virtual string txtActivationKey { get; set; }
        public virtual string txtInventoryNum { get; set; }
        public virtual string txtDepartment { get; set; }
        public virtual DateTime dteDate { get; set; }
        public virtual DateTime? dteDateExpire { get; set; }
        public virtual DateTime? dteUpgradeTo { get; set; }
        /// <summary>Whether the licence is in force; the database keeps it (a new licence is valid), the code only reads it.</summary>
        [Computed]
        public virtual bool IsValid { get; set; }
        public virtual bool MultiAssign { get; set; }
        public virtual bool AutoAssign { get; set; }
        public virtual string AutoAssignFilter { get; set; }
        public virtual bool CoverPackPartsWithoutPackageInstalled { get; set; }
        public virtual bool NoProductInstallation { get; set; }
        public virtual string UId { get; set; }
        /// <summary>Note to the primary product of the licence.</summary>
        public virtual string ProductNotes { get; set; }
    }
}

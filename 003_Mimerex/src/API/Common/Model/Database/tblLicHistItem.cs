using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>An assignment of a licence to an object (NodeId), with its own count.</summary>
    [Table("tblLicHistItem")]
    public class tblLicHistItem
    {
        [Key]
        public virtual int intLicHistItemId { get; set; }
        public virtual int lintLicHistId { get; set; }
        public virtual int? NodeId { get; set; }
        public virtual int? LicensesCount { get; set; }
        public virtual bool AutoAssigned { get; set; }
        public virtual string txtMemo { get; set; }
        public virtual string txtDepartment { get; set; }
        public virtual string txtInventoryNum { get; set; }
        public virtual string ActivationKey { get; set; }
    }
}

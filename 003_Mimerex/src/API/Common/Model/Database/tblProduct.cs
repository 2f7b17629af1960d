using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>A software product; FullName (name, version and edition) is computed by the database.</summary>
    [Table("tblProduct")]
    public class tblProduct
    {
        [Key]
        public virtual int intProductId { get; set; }
        public virtual string txtName { get; set; }
        public virtual string txtVersion { get; set; }
        public virtual string txtEdition { get; set; }
        public virtual string txtPlatform { get; set; }
        public virtual string txtDescription { get; set; }
        public virtual string txtCertifiedBy { get; set; }
        [Computed]
        public virtual string FullName { get; set; }
        public virtual int lintProductTypeId { get; set; }
        public virtual int? lintProducerCompanyId { get; set; }
        public virtual int? lintProductCategoryId { get; set; }
        public virtual int? lintLangId { get; set; }
        public virtual int SamTypeId { get; set; }
        public virtual double? nPrice { get; set; }
        public virtual bool bolValid { get; set; }
        public virtual bool AddToSoftwareLibrary { get; set; }
        public virtual string AlternateApprovedProduct { get; set; }
        /// <summary>1 unclassified, 2 approving, 3 approved, 4 retirement planned, 5 retired, 6 rejected.</summary>
        public virtual int ProductStateId { get; set; }
        public virtual string SupportedVersion { get; set; }
        public virtual DateTime? ProductRejectedFrom { get; set; }
        public virtual int? ProductStateModifiedPersonId { get; set; }
    }
}

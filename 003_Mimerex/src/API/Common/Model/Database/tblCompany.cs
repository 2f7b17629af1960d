using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>A company (producer of products, reseller of documents).</summary>
    [Table("tblCompany")]
    public class tblCompany
    {
        [Key]
        public virtual int intCompanyId { get; set; }
        public virtual string txtName { get; set; }
    }
}

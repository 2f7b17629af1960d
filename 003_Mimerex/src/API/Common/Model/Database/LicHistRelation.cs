using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>A relation of a type between two licences (from BeginLicHistId to EndLicHistId).</summary>
    [Table("LicHistRelation")]
    public class LicHistRelation
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int BeginLicHistId { get; set; }
        public virtual int EndLicHistId { get; set; }
        public virtual int LicHistRelationTypeId { get; set; }
    }
}

using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A postal address (of an organization: tAccount.AddressId, Address2Id).
    /// </summary>
    [Table("dbo.tAddress")]
    public class tAddress
    {
        [Key]
        public virtual int id { get; set; }
        public virtual string Street { get; set; }
        public virtual string City { get; set; }
        public virtual string ZIP { get; set; }
        public virtual string Country { get; set; }
    }
}

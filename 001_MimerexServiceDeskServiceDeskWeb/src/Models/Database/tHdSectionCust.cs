using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// The custom columns of services: one row per service (liHdSectionId); the columns
    /// themselves are defined by the administrators (tColumn rows with sTable "tHdSectionCust").
    /// </summary>
    [Table("dbo.tHdSectionCust")]
    public class tHdSectionCust
    {
        [ExplicitKey]
        public virtual int liHdSectionId { get; set; }
    }
}

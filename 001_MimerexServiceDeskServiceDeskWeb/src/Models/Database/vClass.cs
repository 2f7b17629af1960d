using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>An object class with its name (view vClass).</summary>
    [Table("dbo.vClass")]
    public class vClass
    {
        public virtual int intClassId { get; set; }
        public virtual string txtClass { get; set; }
        public virtual bool bComputer { get; set; }
    }
}

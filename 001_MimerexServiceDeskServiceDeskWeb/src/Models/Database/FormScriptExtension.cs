using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// The script a service (SectionId) adds to its ticket forms; one row per service at most.
    /// </summary>
    [Table("dbo.FormScriptExtension")]
    public class FormScriptExtension
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int SectionId { get; set; }
        public virtual string Javascript { get; set; }
    }
}

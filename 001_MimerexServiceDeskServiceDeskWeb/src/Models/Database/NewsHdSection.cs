using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>A service a news item is shown in; HdSectionId null means all services.</summary>
    [Table("dbo.NewsHdSection")]
    public class NewsHdSection
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int NewsId { get; set; }
        public virtual int? HdSectionId { get; set; }
    }
}

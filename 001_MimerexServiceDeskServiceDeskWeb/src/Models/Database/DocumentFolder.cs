using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A folder of AM documents (tblDocument.DocumentFolderId); the flags tell which kinds of
    /// documents it offers itself for: of objects, of software licences, of stocktakings.
    /// </summary>
    [Table("dbo.DocumentFolder")]
    public class DocumentFolder
    {
        [Key]
        public virtual int id { get; set; }
        public virtual string Name { get; set; }
        public virtual bool Objects { get; set; }
        public virtual bool SwLicenses { get; set; }
        public virtual bool Stocktakings { get; set; }
    }
}

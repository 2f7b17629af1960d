using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// An icon of the library that service sections show; system icons cannot be deleted.
    /// </summary>
    [Table("dbo.LibraryIcon")]
    public class LibraryIcon
    {
        [Key]
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual byte[] Content { get; set; }
        public virtual bool SystemIcon { get; set; }
    }
}

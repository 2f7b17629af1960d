/*
 * Maps dbo.UploadFileInfo for Dapper.Contrib, with id as the database-generated [Key]. The file
 * names and type are strings, and the session Guid, LastCall time and LastPart number are
 * nullable.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.UploadFileInfo")]
    public class UploadFileInfo
    {
        [Key]
        public virtual int id { get; set; }
        public virtual string FileName { get; set; }
        public virtual string FileType { get; set; }
        public virtual string UploadFileName { get; set; }
        public virtual Guid? UploadSessionId { get; set; }
        public virtual DateTime? LastCall { get; set; }
        public virtual int? LastPart { get; set; }
    }
}

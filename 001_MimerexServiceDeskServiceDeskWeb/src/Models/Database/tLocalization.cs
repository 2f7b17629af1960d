/*
 * Maps dbo.tLocalization rows through Dapper.Contrib, holding mLocalization text with a locale id,
 * table and attribute names, a record id and a NeedsUpdate flag.
 */
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tLocalization")]
    public class tLocalization
    {
        public virtual int iLocaleId { get; set; }

        /// <summary>
        /// Dapper.Contrib treats a [Key] property as generated by the database and leaves it out of
        /// inserts.
        /// </summary>
        [Key]
        public virtual int iLocalizationId { get; set; }

        public virtual int iRecordId { get; set; }

        public virtual string mLocalization { get; set; }

        public virtual bool NeedsUpdate { get; set; }

        public virtual string sAttribute { get; set; }

        public virtual string sTable { get; set; }
    }
}

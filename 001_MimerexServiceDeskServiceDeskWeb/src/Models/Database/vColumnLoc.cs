using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A column (tColumn) with its title and description in one language (ColumnLocaleId): the
    /// view vColumnLoc, one row per column and locale.
    /// </summary>
    [Table("dbo.vColumnLoc")]
    public class vColumnLoc
    {
        public virtual int iColumnId { get; set; }
        public virtual string sTable { get; set; }
        public virtual string sColumn { get; set; }
        public virtual string sTitle { get; set; }
        public virtual string mDescription { get; set; }
        public virtual string Type { get; set; }
        public virtual int? MaxLength { get; set; }
        public virtual bool bUseColumnValue { get; set; }
        public virtual bool Localize { get; set; }
        public virtual bool Multiline { get; set; }
        public virtual double nOrder { get; set; }
        public virtual int? RoleId { get; set; }
        public virtual DateTime? Removed { get; set; }
        public virtual int ColumnLocaleId { get; set; }
        public virtual string LocalizedTitle { get; set; }
        public virtual string LocalizedDescription { get; set; }
    }
}

using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A value of a list column (tColumnValue) with its text in one language
    /// (ColumnValueLocaleId): the view vColumnValueLoc, one row per value and locale.
    /// </summary>
    [Table("dbo.vColumnValueLoc")]
    public class vColumnValueLoc
    {
        public virtual int iColumnValueId { get; set; }
        public virtual int liColumnId { get; set; }
        public virtual int? liHdSectionId { get; set; }
        public virtual string mColumnValue { get; set; }
        public virtual string ColumnValueShort { get; set; }
        public virtual double nOrder { get; set; }
        public virtual int? ParentValue { get; set; }
        public virtual string sExtra1 { get; set; }
        public virtual int ColumnValueLocaleId { get; set; }
        public virtual string LocalizedColumnValue { get; set; }
        public virtual string LocalizedColumnValueShort { get; set; }
    }
}

using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>An object icon: the bitmap (oleIcon) and its SVG form; system icons carry a uid.</summary>
    [Table("tblIcon")]
    public class tblIcon
    {
        [Key]
        public virtual int intIconId { get; set; }
        public virtual string txtDesc { get; set; }
        public virtual byte[] oleIcon { get; set; }
        public virtual byte[] Svg { get; set; }
        public virtual int? uid { get; set; }
    }
}

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>A product that a licence covers besides its primary product, with a note.</summary>
    public class LicDowngrade
    {
        public virtual int LicHistId { get; set; }
        public virtual int ProductId { get; set; }
        public virtual string Desc { get; set; }
    }
}

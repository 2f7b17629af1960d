namespace Mimerex.API.Common.Model.Database
{
    /// <summary>How a transfer protocol is confirmed (1 on paper, 2 on the web, 4 with an electronic pen).</summary>
    public class TransferConfirmType
    {
        public virtual int id { get; set; }
        public virtual string Name { get; set; }
    }
}

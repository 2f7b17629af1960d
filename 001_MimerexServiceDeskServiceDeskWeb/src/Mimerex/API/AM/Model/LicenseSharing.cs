namespace Mimerex.API.AM.Model
{
    /// <summary>
    /// The licence of a product on a computer is shared with the licence held by another object.
    /// </summary>
    public class LicenseSharing
    {
        public int ProductId { get; set; }
        public int ComputerNodeId { get; set; }
        /// <summary>The object whose licence covers the computer.</summary>
        public int LicNodeId { get; set; }
        public string txtDesc { get; set; }
    }
}

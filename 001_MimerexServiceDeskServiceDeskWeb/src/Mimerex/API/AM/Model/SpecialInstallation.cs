using System;

namespace Mimerex.API.AM.Model
{
    /// <summary>
    /// An installation that needs no licence (trial, special terms), until ValidUntil if set.
    /// </summary>
    public class SpecialInstallation
    {
        public int ProductId { get; set; }
        public int ComputerNodeId { get; set; }
        public string txtDesc { get; set; }
        public DateTime? ValidUntil { get; set; }
    }
}

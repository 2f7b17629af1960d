using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>
    /// The tokens that a service (tHdSection) reads its Exchange mailbox with, got when an
    /// administrator signed in for it (one row per section).
    /// </summary>
    [Table("HdSectionEwsTokens")]
    public class HdSectionEwsTokens
    {
        [ExplicitKey]
        public int HdSectionId { get; set; }
        public string AccessToken { get; set; }
        public DateTime AccessTokenExpiration { get; set; }
        public string RefreshToken { get; set; }
        public string LastErrorMessage { get; set; }
    }
}

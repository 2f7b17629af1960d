/*
 * Maps rows of the dbo.Token table through Dapper.Contrib, tying an access token string to a
 * person id, a scope and an expiration time.
 */
using Dapper.Contrib.Extensions;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.Token")]
    public class Token
    {
        public virtual string AccessToken { get; set; }

        public virtual DateTime Expiration { get; set; }

        public virtual int PersonId { get; set; }

        public virtual string Scope { get; set; }
    }
}

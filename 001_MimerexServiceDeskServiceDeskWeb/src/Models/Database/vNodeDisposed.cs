/*
 * Maps rows of dbo.vNodeDisposed for Dapper.Contrib to a class holding only an integer NodeId.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Dapper.Contrib.Extensions.Table("dbo.vNodeDisposed")]
    public class vNodeDisposed
    {
        public virtual int NodeId { get; set; }
    }
}

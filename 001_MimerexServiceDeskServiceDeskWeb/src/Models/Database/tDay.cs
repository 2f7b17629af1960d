/*
 * Dapper.Contrib entity for dbo.tDay, with one DateTime column.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tDay")]
    public class tDay
    {
        public virtual DateTime dDay { get; set; }
    }
}

/*
 * Dapper.Contrib entity for dbo.tDb, holding the database name, activation string, locale id and
 * version values; it declares no [Key] property.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tDb")]
    public class tDb
    {
        public virtual string MimerexVersion { get; set; }
        public virtual int iDbLocaleId { get; set; }
        public virtual int? iDbVersion { get; set; }
        public virtual string sDb { get; set; }
        public virtual string sDbActivation { get; set; }
        public virtual string Version { get; set; }
    }
}

/*
 * Maps dbo.vSectionLicence rows for Dapper.Contrib: a section id, a licence type id with its name,
 * and a nullable PersonCount.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.vSectionLicence")]
    public class vSectionLicence
    {
        public virtual Int32? PersonCount { get; set; }
        public virtual Int32 LicenceTypeId { get; set; }
        public virtual String LicenceType { get; set; }
        public virtual Int32 SectionId { get; set; }
    }
}

/*
 * Maps dbo.tblAtomLend for Dapper.Contrib. Each row ties an atom to a person id or text name,
 * nullable lend and return dates, a note, and the lending and optional accepting person ids.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tblAtomLend")]
    public class AtomLend
    {
        public virtual int lintAtomId { get; set; }
        public virtual int? lintPersonNodeId { get; set; }
        public virtual string txtPerson { get; set; }
        public virtual DateTime? dteLended { get; set; }
        public virtual DateTime? dteReturned { get; set; }
        public virtual string txtNote { get; set; }
        public virtual int liLendingPersonId { get; set; }
        public virtual int? liAcceptingPersonId { get; set; }
    }
}

/*
 * Maps dbo.tblNodeAtom rows for Dapper.Contrib, pairing a node with an atom. RemovedDate and
 * RemovedByPersonId are nullable columns.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tblNodeAtom")]
    public class NodeAtom
    {
        public virtual int lintNodeId { get; set; }
        public virtual int lintAtomId { get; set; }
        public virtual DateTime? RemovedDate { get; set; }
        public virtual int? RemovedByPersonId { get; set; }
    }
}

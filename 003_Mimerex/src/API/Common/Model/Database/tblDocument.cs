using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>
    /// An asset management document (lintDocumentKindId: a licence or purchase document, a
    /// transfer protocol, ...). A transfer protocol moves objects from lintSrcNodeId to
    /// lintDestNodeId; GiverFlags and ReceiverFlags mark the giver and receiver as responsible (1)
    /// and/or employee (2).
    /// </summary>
    [Table("tblDocument")]
    public class tblDocument
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int lintDocumentKindId { get; set; }
        public virtual string Name { get; set; }
        public virtual string IdNumber { get; set; }
        public virtual string txtIdNumber2 { get; set; }
        public virtual string txtMemo { get; set; }
        public virtual DateTime? IssuedDate { get; set; }
        public virtual DateTime? CreatedDate { get; set; }
        public virtual int? liCreatedPersonId { get; set; }
        public virtual DateTime? dteRemoved { get; set; }
        public virtual int? liRemovedPersonId { get; set; }
        public virtual int? lintSrcNodeId { get; set; }
        public virtual int? lintDestNodeId { get; set; }
        public virtual int? lintResellerCompanyId { get; set; }
        public virtual int DocumentFolderId { get; set; }
        public virtual int? TransferConfirmTypeId { get; set; }
        public virtual bool SummaryProtocol { get; set; }
        public virtual DateTime? SignDate { get; set; }
        public virtual int? GiverFlags { get; set; }
        public virtual int? ReceiverFlags { get; set; }
    }
}

using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A row of a ticket's log as the view vAct gives it: an act, or an entry that stands for an
    /// approval item, a ticket change, a relation, an SLA alert or a linked object (iActId is then
    /// null and the id of that entry is set), with the sender's and recipient's details, once per
    /// locale (ActLocaleId) for entries whose text is generated.
    /// </summary>
    [Table("dbo.vAct")]
    public class vAct
    {
        public virtual int? iActId { get; set; }
        public virtual int? liActHdTicketId { get; set; }
        public virtual int? liActKindId { get; set; }
        public virtual int? ActOperationId { get; set; }
        public virtual int? ActMarkId { get; set; }
        public virtual DateTime? dAct { get; set; }
        public virtual DateTime? dActRemoved { get; set; }
        public virtual string sAct { get; set; }
        public virtual string mActNotice { get; set; }
        public virtual int? liActFromPersonId { get; set; }
        public virtual int? liActToPersonId { get; set; }
        public virtual int? CreatedByPersonId { get; set; }
        public virtual string sActFrom { get; set; }
        public virtual string sActFromEmail { get; set; }
        public virtual string sActFromPhone { get; set; }
        public virtual string sActFromMobile { get; set; }
        public virtual string sActFromOffice { get; set; }
        public virtual string sActFromDepartment { get; set; }
        public virtual string sActFromCompany { get; set; }
        public virtual string sActFromWorkPosition { get; set; }
        public virtual string mActFromContact { get; set; }
        public virtual string sActTo { get; set; }
        public virtual string sActToEmail { get; set; }
        public virtual string sActCc { get; set; }
        public virtual string sActMessageId { get; set; }
        public virtual string sActXSpamStatus { get; set; }
        public virtual string sActXSpamLevel { get; set; }
        public virtual string sActAutoSubmitted { get; set; }
        public virtual double? nActWorkHours { get; set; }
        public virtual double? nActTravelHours { get; set; }
        public virtual double? nActTravelKm { get; set; }
        public virtual bool? UserRead { get; set; }
        public virtual int? liActHdTicketApprovalItemId { get; set; }
        public virtual int? TicketChangeId { get; set; }
        public virtual int? RelationId { get; set; }
        public virtual int? SlaAlertId { get; set; }
        public virtual int? TicketNodeId { get; set; }
        public virtual int? ActLocaleId { get; set; }
    }
}

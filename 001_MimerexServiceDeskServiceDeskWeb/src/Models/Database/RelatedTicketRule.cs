using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>Who becomes the requester of a ticket that a RelatedTicketRule creates.</summary>
    public enum RelatedTicketRuleRequesterMode : byte
    {
        /// <summary>The requester of the ticket that entered the state.</summary>
        PersonRequest = 1,
        /// <summary>The solver of the ticket that entered the state.</summary>
        Solver = 2,
        /// <summary>The person in another person column (RequesterColumnId) of that ticket.</summary>
        RuleOriginalRequester = 3,
        /// <summary>A given person (RequesterPersonId).</summary>
        SpecificRequester = 4
    }

    /// <summary>
    /// When a ticket enters the state TicketStateId (and SqlCondition holds), a new ticket is made
    /// from the template TicketTemplateId and related to it by TicketRelationTypeId.
    /// </summary>
    [Table("dbo.RelatedTicketRule")]
    public class RelatedTicketRule
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int TicketStateId { get; set; }
        public virtual int TicketTemplateId { get; set; }
        public virtual int TicketRelationTypeId { get; set; }
        /// <summary>The new ticket is on the begin side of the relation.</summary>
        public virtual bool InDirection { get; set; }
        public virtual byte RelatedTicketRuleRequesterModeId { get; set; }
        public virtual int? RequesterColumnId { get; set; }
        public virtual int? RequesterPersonId { get; set; }
        public virtual bool TicketNameTemplateEnabled { get; set; }
        public virtual string TicketNameTemplate { get; set; }
        public virtual string SqlCondition { get; set; }

        [Computed]
        public TicketTemplate TicketTemplate { get; set; }
    }
}

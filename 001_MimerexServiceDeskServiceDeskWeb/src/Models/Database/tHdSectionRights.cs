using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A member (person, or group when liHdSectionRightsRoleId is set) of a section's team and its
    /// roles there: solver, operator, manager, reader, exceptional solver, irregular operator;
    /// SolverGroup marks a group that tickets may be handed to as a whole; RequesterRoleId limits
    /// the member to the requesters of that group.
    /// </summary>
    [Table("dbo.tHdSectionRights")]
    public class tHdSectionRights
    {
        [Key]
        public virtual int iHdSectionRightsId { get; set; }
        public virtual int liHdSectionRightsHdSectionId { get; set; }
        public virtual int? liHdSectionRightsPersonId { get; set; }
        public virtual int? liHdSectionRightsRoleId { get; set; }
        public virtual bool bHdSectionRightsSolver { get; set; }
        public virtual bool bHdSectionRightsOperator { get; set; }
        public virtual bool bHdSectionRightsManager { get; set; }
        public virtual bool Reader { get; set; }
        public virtual bool ExceptionalSolver { get; set; }
        public virtual bool IrregularOperator { get; set; }
        public virtual bool SolverGroup { get; set; }
        public virtual int? RequesterRoleId { get; set; }
    }
}

using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A requester's (person's or group's) access to a section under an SLA: who may ask the
    /// section for help and with which SLA (bSlaRightsDefault marks the SLA a new ticket gets).
    /// </summary>
    [Table("dbo.tSlaRights")]
    public class tSlaRights
    {
        [Key]
        public virtual int iSlaRightsId { get; set; }
        public virtual int liSlaRightsSlaId { get; set; }
        public virtual int? liSlaRightsPersonId { get; set; }
        public virtual int? liSlaRightsRoleId { get; set; }
        public virtual int liHdSectionId { get; set; }
        public virtual bool bSlaRightsDefault { get; set; }
    }
}

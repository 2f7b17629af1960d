using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// The subject and body of an e-mail that an alert rule sends (a SAM alert rule or a transfer
    /// confirmation rule); their translations are in tLocalization.
    /// </summary>
    [Table("dbo.tEmailTemplate")]
    public class tEmailTemplate
    {
        [Key]
        public virtual int id { get; set; }
        public virtual string mSubject { get; set; }
        public virtual string mTextBody { get; set; }
        public virtual int? SamAlertRuleId { get; set; }
        public virtual int? TransferConfirmAlertRuleId { get; set; }
    }
}

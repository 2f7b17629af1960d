namespace Mimerex.API.Common.Model.Database
{
    /// <summary>
    /// An e-mail template (tEmailTemplate) in one language (EmailTemplateLocaleId): the
    /// translations of its subject and body from tLocalization, or the template's own text where
    /// a translation is missing.
    /// </summary>
    public class vEmailTemplateLoc
    {
        public int id { get; set; }
        public int? SamAlertRuleId { get; set; }
        public int? TransferConfirmAlertRuleId { get; set; }
        public string mSubject { get; set; }
        public string mTextBody { get; set; }
        public int EmailTemplateLocaleId { get; set; }
        public string LocalizedSubject { get; set; }
        public string LocalizedTextBody { get; set; }
    }
}

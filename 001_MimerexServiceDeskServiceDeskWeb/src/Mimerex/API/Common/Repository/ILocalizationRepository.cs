using Mimerex.API.Common.Model.Database;
using TransferConfirmAlertRule = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TransferConfirmAlertRule;

namespace Mimerex.API.Common.Repository
{
    /// <summary>
    /// Texts in the language of their reader.
    /// </summary>
    public interface ILocalizationRepository
    {
        /// <summary>
        /// The e-mail template of the transfer confirmation rule in the language; null when the
        /// rule has no template.
        /// </summary>
        vEmailTemplateLoc GetEmailTemplateByTransferRule(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TransferConfirmAlertRule.RuleType ruleType, int localeId);
    }
}

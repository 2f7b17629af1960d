using System.Linq;
using Dapper;
using Mimerex.API.Common.Model.Database;
using TransferConfirmAlertRule = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TransferConfirmAlertRule;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.Common.Repository
{
    public class LocalizationRepository : ILocalizationRepository
    {
        public vEmailTemplateLoc GetEmailTemplateByTransferRule(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TransferConfirmAlertRule.RuleType ruleType, int localeId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<vEmailTemplateLoc>(
                    "SELECT * FROM vEmailTemplateLoc WHERE TransferConfirmAlertRuleId = @ruleId AND EmailTemplateLocaleId = @localeId",
                    new { ruleId = (int)ruleType, localeId }, scope.Transaction).FirstOrDefault();
            }
        }
    }
}

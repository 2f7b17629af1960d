/*
 * Edits the outgoing mail settings: one tSmtp row, the login shown as OAuthEmail when OAuth is
 * used, and the standard sender address kept in DbProperty. Get reads the first tSmtp row. Save
 * clears the credentials that the chosen sign-in type does not use, then swaps the table's
 * contents for the model's row inside a transaction. SigningIn builds the drop-down choices from
 * the current Smtp.AuthType.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    using Mimerex.API.Common;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
    using Dapper;
    using Dapper.Contrib.Extensions;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Mvc;

    public class SettingsSendingMessagesModel
    {
        public tSmtp Smtp { get; set; }
        public string OAuthEmail { get; set; }
        public string StandardSenderAddress { get; set; }
            
        /// <summary>
        /// Yields three choices whose values are the SmtpAuthType numbers and marks the one that
        /// matches Smtp.AuthType as selected, so Smtp must be set before this property is read.
        /// </summary>
        public IEnumerable<SelectListItem> SigningIn
        {
            get
            {
                return new List<SelectListItem>
                {
                    new SelectListItem
                    {
                        Value = ((int)SmtpAuthType.OAuth).ToString(),
                        Text = Localization.OAuth,
                        Selected = Smtp.AuthType == (int)SmtpAuthType.OAuth
                    },
                    new SelectListItem
                    {
                        Value = ((int)SmtpAuthType.BasicAuthentication).ToString(),
                        Text = Localization.LoginNameAndPassword,
                        Selected = Smtp.AuthType == (int)SmtpAuthType.BasicAuthentication
                    },
                    new SelectListItem
                    {
                        Value = ((int)SmtpAuthType.IntegratedAuthentication).ToString(),
                        Text = Localization.IntegratedAuthentication,
                        Selected = Smtp.AuthType == (int)SmtpAuthType.IntegratedAuthentication
                    }
                };
            }
        }

        public static SettingsSendingMessagesModel Get()
        {
            var model = new SettingsSendingMessagesModel();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Only the first row is used, and Get expects at least one row because AuthType is
                // read from it next.
                model.Smtp = scope.Connection.Query<tSmtp>("select * from tSmtp", null, scope.Transaction).FirstOrDefault();
                if (model.Smtp.AuthType == (int)SmtpAuthType.OAuth)
                {
                    model.OAuthEmail = model.Smtp.sSmtpLogin;
                }
                model.StandardSenderAddress = DbProperty.MimerexStandardSenderAddress;
            }

            return model;
        }

        public static bool Save(SettingsSendingMessagesModel model)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Each sign-in type keeps only its own credentials. OAuth stores the e-mail as the
                // login and drops the password, basic authentication drops the client secret, and
                // integrated authentication drops both secrets. Any other AuthType leaves every
                // field as it was posted.
                if (model.Smtp.AuthType == (int)SmtpAuthType.OAuth)
                {
                    model.Smtp.sSmtpLogin = model.OAuthEmail;
                    model.Smtp.sSmtpPswd = null;
                }
                else if (model.Smtp.AuthType == (int)SmtpAuthType.BasicAuthentication)
                {
                    model.Smtp.ClientSecret = null;
                }
                else if (model.Smtp.AuthType == (int)SmtpAuthType.IntegratedAuthentication)
                {
                    model.Smtp.sSmtpPswd = null;
                    model.Smtp.ClientSecret = null;
                }

                // The delete and the insert are committed together only after both succeed, so an
                // exception before CommitTransaction leaves them uncommitted.
                scope.BeginTransaction();
                // Clears every existing row, so after the insert below the model's row is the only
                // one in tSmtp.
                scope.Connection.Query("delete from tSmtp", null, scope.Transaction);
                scope.Connection.Insert(model.Smtp, scope.Transaction);
                DbProperty.MimerexStandardSenderAddress = model.StandardSenderAddress;

                scope.CommitTransaction();
            }

            return true;
        }
    }
}

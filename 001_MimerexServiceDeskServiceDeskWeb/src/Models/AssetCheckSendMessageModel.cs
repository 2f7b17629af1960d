/*
 * Builds the asset check notice form and sends the notice. Get loads the localized notices, the
 * receiver count and the sender address inside one connection scope. EnabledLocales supplies the
 * language picker. SendMessage cleans the HTML body and queues the mail in batches of Bcc
 * addresses, which DivideByNumber produces.
 */
#region Using

using Mimerex.API.Common;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Rebex.Mail;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;

#endregion

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AssetCheckSendMessageModel
    {
        public List<AssetCheckNotificationLocale> NotificationLocales { get; set; }
        public string From { get; set; }
        public int NumberOfRecivers { get; set; }
        public Guid UniqueUploadId { get; set; }
        public string Text { get; set; }


        public static AssetCheckSendMessageModel Get()
        {
            using (ConnectionScope.Get())
            {
                AssetCheckSendMessageModel model = new AssetCheckSendMessageModel
                {
                    NotificationLocales = tblInventoryAsset.GetLocalizedNotifications()
                };
                // Falls back to the standard sender address when the inventory sender setting is
                // null or empty.
                model.From = string.IsNullOrEmpty(DbProperty.Inventory_SenderAddress) ? DbProperty.MimerexStandardSenderAddress: DbProperty.Inventory_SenderAddress; 
                model.NumberOfRecivers = tblInventoryAsset.GetNotificationReceivers().Count;
                model.UniqueUploadId = Guid.NewGuid();
                // Null when no locale is flagged as default; if several are flagged, the first in
                // list order wins.
                model.Text = model.NotificationLocales.Where(x => x.defaultLocale).Select(x => x.Text).FirstOrDefault();
                return model;
            }
        }


        public IEnumerable<SelectListItem> EnabledLocales
        {
            get
            {
                // Besides the database locale, only enabled locales that have an mString
                // translation for both tString records 78 and 77 are offered.
                using (var scope = ConnectionScope.Get())
                {

                    //locales without default language
                    var locales = scope.Connection.Query(@"  select TL.iLocaleId, TL.sLocale from tLocalization L
  left join tLocale TL on L.iLocaleId = TL.iLocaleId
  join tLocalization L2 on L2.iLocaleId = TL.iLocaleId and L2.sTable = 'tString' and L2.sAttribute = 'mString' and L2.iRecordId = 77 and TL.bLocaleEnabled = 1
  where L.sTable = 'tString' and L.sAttribute = 'mString' and L.iRecordId = 78 and TL.bLocaleEnabled = 1 and TL.iLocaleId != (SELECT iDbLocaleId FROM tDb)
  order by sLocale", new { }, scope.Transaction);

                    List<SelectListItem> selectedLocales = new List<SelectListItem>();
                    dynamic db_locale = scope.Connection.Query(@"SELECT sLocale, iLocaleId FROM tLocale WHERE iLocaleId = (SELECT iDbLocaleId FROM tDb)", null, scope.Transaction).FirstOrDefault();

                    // The database locale always comes first, labelled with the localized language
                    // text and its locale code in brackets. The query above excludes it, so it is
                    // not listed twice.
                    selectedLocales.Add(new SelectListItem { Value = db_locale.iLocaleId.ToString(), Text = string.Format("{0} ({1})", Localization.MIMEREXLanguage, db_locale.sLocale) });
                    selectedLocales.AddRange(
                        locales.Select(locale =>
                        {
                            return new SelectListItem
                            {
                                Selected = false,
                                Value = locale.iLocaleId.ToString(),
                                Text = locale.sLocale
                            };
                        }));
                    return selectedLocales;
                }

            }
        }



        public void SendMessage(string from, string subject, string text, List<string> bcc)
        {

            text = text.StripJavaScript();
            text = tAct.AddHtmlTags(text);

            MailMessage eml = new MailMessage();
            eml.DefaultCharset = Encoding.UTF8;
            eml.Subject = subject;
            eml.BodyHtml = text;
            eml.From.Add(from);

            // Each pass replaces Bcc on the same message object before queuing it. For example,
            // 950 addresses give three queued mails of 400, 400 and 150, and an empty list queues
            // nothing.
            foreach (var part in DivideByNumber(bcc, 400))
            {
                eml.Bcc = new Rebex.Mime.Headers.MailAddressCollection(String.Join(";", part));
                Email.Queue(eml);
            }

        }

        /// <summary>
        /// Splits the list into consecutive chunks by index divided by number, keeping their order.
        /// For example, 5 items with number 2 give [0,1], [2,3] and [4]. A number of zero throws
        /// DivideByZeroException for a non-empty list.
        /// </summary>
        public static List<List<string>> DivideByNumber(List<string> source, int number)
        {
            return source
                .Select((x, i) => new { Index = i, Value = x })
                .GroupBy(x => x.Index / number)
                .Select(x => x.Select(v => v.Value).ToList())
                .ToList();
        }
    }
}

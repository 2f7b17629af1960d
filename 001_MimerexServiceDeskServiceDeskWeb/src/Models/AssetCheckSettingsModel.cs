/*
 * Holds the editable asset-check settings, prefilled at construction from stored strings 76, 78
 * and 77 and from the inventory sender address setting.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AssetCheckSettingsModel
    {
        /// <summary>
        /// AllowHtml lets MVC bind markup into these properties without request validation
        /// rejecting it.
        /// </summary>
        [AllowHtml]
        public string FormText { get; set; }
        [AllowHtml]
        public string OldFormText { get; set; }
        public Guid UniqueUploadId { get; set; }
        [AllowHtml]
        public string NotificationText { get; set; }
        [AllowHtml]
        public string OldNotificationText { get; set; }
        public Guid UniqueUploadNotificationId { get; set; }

        [AllowHtml]
        public string From { get; set; }

        public string Subject { get; set; }
        public string OldSubject { get; set; }

        public AssetCheckSettingsModel()
        {
            this.UniqueUploadId = Guid.NewGuid();
            this.FormText = tString.GetString(76);
            // Each Old value keeps the text as loaded beside the editable copy, and each instance
            // gets new upload GUIDs.
            this.OldFormText = this.FormText;
            this.UniqueUploadNotificationId = Guid.NewGuid();
            this.NotificationText = tString.GetString(78);
            this.OldNotificationText = this.NotificationText;
            this.Subject = tString.GetString(77);
            this.OldSubject = this.Subject;
            // Falls back to the standard sender address when the inventory sender address is null
            // or empty.
            this.From = string.IsNullOrEmpty(API.Common.DbProperty.Inventory_SenderAddress) ?
                API.Common.DbProperty.MimerexStandardSenderAddress : API.Common.DbProperty.Inventory_SenderAddress;
        }
    }
}

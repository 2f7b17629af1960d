/*
 * Reads and saves the web app's address and appearance: its URL, company logo, home page
 * background, default theme and whether users may pick their own theme. Get loads these from
 * DbProperty and tDocument inside one connection scope. Save writes the URL only for admins when
 * settings are not hidden, then replaces or removes the logo, replaces the background if a file
 * was sent, and stores the theme choices. Each image change stages the upload in the documents
 * store, saves it as an attachment, removes the old document, points the DbProperty id at the new
 * one and clears the cached images.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    using Mimerex.API.Common;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
    using static Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.CacheParams;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Web;

    public class SettingsWebAppModel
    {
        public string WebAppUrl { get; set; }

        public tDocument Background { get; set; }

        public tDocument CompanyLogo { get; set; }

        /// <summary>
        /// Looked up again on every read rather than stored with the model.
        /// </summary>
        public int MainPageSectionId
        {
            get
            {
                return tHdSection.GetHomePageSectionId();
            }
        }

        /// <summary>
        /// When the form sets this, Save removes the stored logo and ignores any uploaded logo
        /// file.
        /// </summary>
        public bool LogoWasDeleted { get; set; }

        public bool AllowUsersToChangeTheme { get; set; }

        public int SelectedTheme { get; set; }

        /// <summary>
        /// The theme is built in edit mode, so the custom theme comes through CustomThemeEdit
        /// instead of being listed among the choices.
        /// </summary>
        public ThemeColor Theme { get; set; } = new ThemeColor(true);

        public static SettingsWebAppModel Get()
        {
            var model = new SettingsWebAppModel();
            using (ConnectionScope.Get())
            {
                model.WebAppUrl = DbProperty.WebAppUrl;
                model.Background = tDocument.Get(DbProperty.WebApp_HomePage_BackgroundImageDocumentId);
                model.CompanyLogo = tDocument.Get(DbProperty.WebApp_CompanyLogo_BackgroundImageDocumentId);
                model.SelectedTheme = DbProperty.WebApp_DefaultThemeId;
                model.AllowUsersToChangeTheme = DbProperty.WebApp_AllowThemeChange;
                model.LogoWasDeleted = false;
            }
            return model;
        }

        public static bool Save(SettingsWebAppModel model, HttpPostedFileBase file_logo, HttpPostedFileBase file_background)
        {
            if (PersonPrincipal.CurrentPerson.IsAdmin() && !DbProperty.SaaS_HideSettings)
            {
                // saving server side url
                string serverUrl = model.WebAppUrl;
                // removing last / from url because every other url link has it at the begining
                if (!string.IsNullOrEmpty(serverUrl) && serverUrl.EndsWith(@"/"))
                {
                    // Only one trailing slash is removed: "site/app/" becomes "site/app", while
                    // "site/app//" keeps one slash.
                    serverUrl = serverUrl.Substring(0, serverUrl.Length - 1);
                }
                DbProperty.WebAppUrl = serverUrl;
            }

            if (!model.LogoWasDeleted)
            {
                // Save company logo/photo
                if (file_logo != null)
                {
                    // The upload is staged under a fresh key, and each staged file is then saved
                    // as a company logo attachment.
                    Guid largeDataID = Guid.NewGuid();
                    DocumentsStore.GetStore().Add(largeDataID, WebTempStore.DocumentFromPostedFile(file_logo), file_logo.InputStream);

                    int attachmentId = 0;
                    Dictionary<Guid, StreamedDocument> files = DocumentsStore.GetStore().GetFiles(largeDataID);
                    foreach (Guid fileId in files.Keys)
                    {
                        // If several files come back, only the last attachment id is kept.
                        attachmentId = files[fileId].SaveAttachments(tAct.HtmlObjectType.CompanyLogo, 0);
                    }
                    // Remove eventualy previously picked logo
                    tDocument attachment = tDocument.Get(DbProperty.WebApp_CompanyLogo_BackgroundImageDocumentId);
                    // The old logo is removed only after the new attachment has been saved, so an
                    // exception while saving leaves the old logo in place.
                    if (attachment != null)
                    {
                        tDocument.Remove(attachment);
                    }
                    // set new logo
                    DbProperty.WebApp_CompanyLogo_BackgroundImageDocumentId = attachmentId;
                    InvalidateClientCachedImgs();
                }
            }
            else // delete photo
            {
                // delete eventually previously picked logo
                tDocument oldLogo = tDocument.Get(DbProperty.WebApp_CompanyLogo_BackgroundImageDocumentId);
                if (oldLogo != null)
                {
                    tDocument.Remove(oldLogo);
                }
                // set new logo
                DbProperty.WebApp_CompanyLogo_BackgroundImageDocumentId = 0;
                InvalidateClientCachedImgs();
            }

            // Save background home page
            if (file_background != null)
            {
                Guid largeDataID = Guid.NewGuid();
                DocumentsStore.GetStore().Add(largeDataID, WebTempStore.DocumentFromPostedFile(file_background), file_background.InputStream);

                int attachmentId = 0;
                Dictionary<Guid, StreamedDocument> files = DocumentsStore.GetStore().GetFiles(largeDataID);
                foreach (Guid fileId in files.Keys)
                {
                    attachmentId = files[fileId].SaveAttachments(tAct.HtmlObjectType.MainPageBackground, 0);
                }

                // Remove eventualy previously picked photo
                tDocument backgroundImage = tDocument.Get(DbProperty.WebApp_HomePage_BackgroundImageDocumentId);
                if (backgroundImage != null)
                {
                    // If removing the old background fails, the new attachment is already saved
                    // but the stored id still points at the old document when the 404
                    // CustomHttpException is thrown.
                    try
                    {
                        tDocument.Remove(backgroundImage);
                    }
                    catch
                    {
                        throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.DocumentDoesntExist, backgroundImage));
                    }
                }

                // set new background image
                DbProperty.WebApp_HomePage_BackgroundImageDocumentId = attachmentId;
                InvalidateClientCachedImgs();
            }

            // Custom has id 0. If Custom is chosen but no custom theme is saved, Default is stored
            // instead: SelectedTheme 0 with no custom colors stores 1.
            if (model.SelectedTheme == 0 && !ThemeColor.CustomThemeExists())
            {
                model.SelectedTheme = (int)ThemeColor.ThemeId.Default;
            }
            DbProperty.WebApp_DefaultThemeId = model.SelectedTheme;
            DbProperty.WebApp_AllowThemeChange = model.AllowUsersToChangeTheme;

            // Once users may no longer choose themes, the ThemeColor profile value is deleted, and
            // GetSelectedTheme already uses the site default in that case.
            if (!model.AllowUsersToChangeTheme)
            {
                ProfileValue.Delete("ThemeColor");
            }

            return true;
        }

        /// <summary>
        /// Both cached images are dropped together, whichever of them changed.
        /// </summary>
        private static void InvalidateClientCachedImgs()
        {
            Logo.InvalidateCache();
            MainPageBackground.InvalidateCache();
        }
    }
}

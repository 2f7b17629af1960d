/*
 * Groups uploaded files under one GUID and lists that group's files from the document store. The
 * GUID comes from a caller, is freshly generated, or is read back from request parameters under
 * one of three key shapes. Files is rebuilt from the store on every read and maps each file id to
 * a display name. GetPrefix strips an "Attachment[...]" wrapper from a key.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using System;
using System.Collections.Generic;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AttachmentsModel
    {
        public AttachmentsModel(Guid uniqueUploadId)
        {
            UniqueUploadId = uniqueUploadId;
        }

        public AttachmentsModel()
        {
            UniqueUploadId = Guid.NewGuid();
        }

        /// <summary>
        /// Tries three request keys in order and takes the first one present:
        /// "name.UniqueUploadId", then "[name].UniqueUploadId", then the DynamicModel attachment
        /// prefix followed by "[name].UniqueUploadId". With a null context or no matching key, a
        /// new GUID starts an empty upload group. A present value that is not a GUID makes
        /// Guid.Parse throw FormatException.
        /// </summary>
        public AttachmentsModel(string propertyName, HttpContextBase httpContext)
        {
            if (httpContext != null && httpContext.Request.Params[propertyName + "." + "UniqueUploadId"] != null)
            {
                UniqueUploadId = Guid.Parse(httpContext.Request.Params[propertyName + "." + "UniqueUploadId"]);
            }
            else if (httpContext != null && httpContext.Request.Params["[" + propertyName + "]" + "." + "UniqueUploadId"] != null)
            {
                UniqueUploadId = Guid.Parse(httpContext.Request.Params["[" + propertyName + "]" + "." + "UniqueUploadId"]);
            }
            else if ((httpContext != null) && (httpContext.Request.Params[Infrastructure.Custom.DynamicModel.AttachmentRequestKeyPrefix + "[" + propertyName + "]" + "." + "UniqueUploadId"] != null))
            {
                UniqueUploadId = Guid.Parse(httpContext.Request.Params[Infrastructure.Custom.DynamicModel.AttachmentRequestKeyPrefix + "[" + propertyName + "]" + "." + "UniqueUploadId"]);
            }
            else
            {
                UniqueUploadId = Guid.NewGuid();
            }
        }

        #region Properties

        public Guid UniqueUploadId { get; set; }

        #endregion

        /// <summary>
        /// Builds a new dictionary and queries the store on each get. A stored document with a
        /// non-null Url gets the localized link-attachment text appended to its name.
        /// </summary>
        public IDictionary<Guid, string> Files
        {
            get
            {
                var files = new Dictionary<Guid, string>();
                var filesFromStore = DocumentsStore.DocumentsStore.GetStore().GetFiles(UniqueUploadId);

                foreach (var key in filesFromStore.Keys)
                {
                    files.Add(key, filesFromStore[key].sDocument +
                        (filesFromStore[key].Url == null ? "" : Resources.Localization.LinkAttachment));
                }

                return files;
            }
        }

        /// <summary>
        /// Drops the 11-character "Attachment[" prefix and the final character. For example,
        /// "Attachment[Foo]" has length 15, so Substring(11, 3) gives "Foo". Any other string is
        /// returned unchanged.
        /// </summary>
        public string GetPrefix(string original)
        {
            if (original.StartsWith("Attachment["))
            {
                return original.Substring(11, original.Length - 12);
            }
            else
            {
                return original;
            }
        }
    }
}

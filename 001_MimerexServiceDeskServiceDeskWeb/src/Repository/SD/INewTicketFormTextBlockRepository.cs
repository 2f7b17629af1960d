/*
 * Declares storage of text blocks on new-ticket form sections, along with handling of their
 * images. It inserts, reads, updates and deletes blocks, rewrites temporary image tags under an
 * upload Guid, moves temporary in-text images into the database, and points attachments at a block
 * id.
 */
using Mimerex.API.Common.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;
using System;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface INewTicketFormTextBlockRepository
    {
        int Insert(NewTicketFormTextBlock data);

        IEnumerable<TextBlockModel> GetBySectionId(int sectionId);

        string ReplaceCIDTags(TextBlockModel block);

        /// <summary>
        /// The except list holds block ids that are kept when the section is cleared.
        /// </summary>
        void DeleteAllForSection(int sectionId, List<int> except);

        NewTicketFormTextBlock GetById(int textBlockId);

        void Update(NewTicketFormTextBlock data);

        void Delete(int textBlockId);

        HtmlTextModel ReplaceTmpImageTags(string message, int textBlockId, Guid uniqueUploadId);

        HtmlTextModel InsertTmpIntextImagesToDb(HtmlTextModel model);

        void FixAttachmentsTextBlockId(IEnumerable<AttachmentModel> attachments, int textBlockId);
    }
}

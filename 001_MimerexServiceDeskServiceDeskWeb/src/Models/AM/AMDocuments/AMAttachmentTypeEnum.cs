namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
    /// <summary>
    /// Document kinds (tblDocument.lintDocumentKindId) that the document form treats apart: a
    /// transfer document may be signed on paper, a licence document names its vendor. The values
    /// are those of AMDocumentTypes.
    /// </summary>
    public enum AMAttachmentTypeEnum
    {
        Document = AMDocumentTypes.TransferProtocol,
        License = AMDocumentTypes.Certificate
    }
}

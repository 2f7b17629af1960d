namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
    /// <summary>
    /// A document kind as the document form offers it (tblDict text of the kind) and whether its
    /// numbers come from a number sequence.
    /// </summary>
    public class AMDocumentsTypeModel
    {
        /// <summary>Document kinds (tblDocument.lintDocumentKindId); a ticket's documents are kept apart.</summary>
        public enum DocumentTypes
        {
            Invoice = AMDocumentTypes.Invoice,
            TransferProtocol = AMDocumentTypes.TransferProtocol,
            GeneralDocument = AMDocumentTypes.GeneralDocument,
            Certificate = AMDocumentTypes.Certificate,
            LicenseAgreement = AMDocumentTypes.LicenseAgreement,
            Contract = AMDocumentTypes.Contract,
            Ticket = 7
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public bool HasNumberSequence { get; set; }
    }
}

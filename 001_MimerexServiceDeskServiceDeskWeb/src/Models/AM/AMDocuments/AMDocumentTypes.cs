/*
 * Numbers six document kinds from 1, so a zero value matches none.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
    public enum AMDocumentTypes
    {
        Invoice = 1,
        TransferProtocol = 2,
        GeneralDocument = 3,
        Certificate = 4,
        LicenseAgreement = 5,
        Contract = 6
    }
}

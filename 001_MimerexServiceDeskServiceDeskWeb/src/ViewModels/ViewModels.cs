namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    /// <summary>
    /// Ways a licence can cover an installation.
    /// </summary>
    public enum CoverInstallationMode { Assign, Share, Trial};

    #region Add document types

    /// <summary>
    /// Document listed in software license have it's own attribute flags, which need to be made up of both on document attributes and on license attributes
    /// </summary>
    public enum AddDocumentType
    {
        /// <summary>
        /// Tells whether a document is being added to an object or to a licence.
        /// </summary>
        Object, License
    }

    #endregion
}

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries
{
    /// <summary>
    /// None is zero, so the default value means no key type.
    /// </summary>
    public enum GridKeyType
    {
        None = 0,
        Person = 1,
        Ticket = 2,
        Node = 3,
        SoftwareLicense = 4,
        Product = 5,
        /// <summary>
        /// No key type yet: the same as None.
        /// </summary>
        Null = None
    }
}

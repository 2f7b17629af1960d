namespace Mimerex.API.Common.Model.Enums
{
    /// <summary>
    /// Kinds of software licences (tblLicHist.LicTypeId): a licence of a number of units, a
    /// licence of any number (counted as multi-licence), a floating licence, an OEM licence.
    /// </summary>
    public enum LicTypeE
    {
        Normal = 1,
        Unlimited = 2,
        Floating = 3,
        Oem = 4,
    }
}

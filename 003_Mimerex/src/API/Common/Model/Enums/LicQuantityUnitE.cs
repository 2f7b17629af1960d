namespace Mimerex.API.Common.Model.Enums
{
    /// <summary>
    /// What one unit of a software licence covers (tblLicHist.LicKindId).
    /// </summary>
    public enum LicQuantityUnitE
    {
        PerDevice = 1,
        PerUser = 2,
        PerConnection = 3,
        PerProcessor = 4,
        PerCore = 5,
    }
}

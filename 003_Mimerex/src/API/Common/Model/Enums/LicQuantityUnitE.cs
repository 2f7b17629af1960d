namespace Mimerex.API.Common.Model.Enums
{
    public enum LicQuantityUnitE
    {
    }
}

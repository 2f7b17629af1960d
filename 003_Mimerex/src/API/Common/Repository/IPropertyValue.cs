namespace Mimerex.API.Common.Repository
{
    public interface IPropertyValue<T>
    {
    }
}

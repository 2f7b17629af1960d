namespace Mimerex.API.Common.Repository
{
    /// <summary>
    /// One setting of the database (tProperty) of type T, read and written through Value.
    /// </summary>
    public interface IPropertyValue<T>
    {
        T Value { get; set; }
    }
}

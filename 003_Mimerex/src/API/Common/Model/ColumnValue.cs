namespace Mimerex.API.Common.Model
{
    /// <summary>
    /// The value of one column of an entity's table (see CustomColumnsModel).
    /// </summary>
    public class ColumnValue
    {
        public string ColumnName { get; set; }
        public object Value { get; set; }
    }
}

namespace Mimerex.API.Common.Model.Database.KindDataType
{
    /// <summary>
    /// Data types of property kinds: ids of the rows of table KindDataType (tblKind.KindDataTypeId).
    /// </summary>
    public enum KindDataTypeIdEnum
    {
        Text = 1,
        Date = 2,
        Number = 3,
        User = 4,
        /// <summary>The value is a relation to another object (tblProperty.NodeIdValue).</summary>
        Relationship = 5
    }
}

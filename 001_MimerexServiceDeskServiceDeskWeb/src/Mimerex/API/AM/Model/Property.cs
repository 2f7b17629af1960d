namespace Mimerex.API.AM.Model
{
    /// <summary>
    /// A property of an object as asked for its possible values (ObjectProperty.GetPosibleValues).
    /// </summary>
    public class Property
    {
        public int PropertyId { get; set; }
        public int ObjectId { get; set; }
        public int KindId { get; set; }
        /// <summary>A value list kind that gives the values instead of the kind itself.</summary>
        public int? ValueKindId { get; set; }
        /// <summary>False limits the values to those used by objects under the same parent.</summary>
        public bool HasGlobalScope { get; set; }
        /// <summary>Part of the value to look for; empty gives all values.</summary>
        public string SampleString { get; set; }
    }
}

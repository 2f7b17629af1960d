namespace Mimerex.API.Common.Model.CustomApps
{
    /// <summary>
    /// A tab that a custom application adds to the detail of an entity: its page is Url.
    /// </summary>
    public class EntityTabShowResult
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }

        public static EntityTabShowResult ViewDescToShowTab(CustomViewDesc view)
        {
            return new EntityTabShowResult
            {
                Id = view.id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Name = view.name,
                Url = view.Url
            };
        }
    }
}

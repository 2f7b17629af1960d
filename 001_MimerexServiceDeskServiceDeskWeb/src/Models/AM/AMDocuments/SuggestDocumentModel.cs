namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
    /// <summary>A document offered by a suggestion field, with the icon of its kind.</summary>
    public class SuggestDocumentModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public string Icon { get; set; }

        public SuggestDocumentModel(int id, string name, int type)
        {
            Id = id;
            Name = name;
            Type = type;
            Icon = AMDocumentDetailInfoModel.GetTypeIcon((AMDocumentTypes)type);
        }
    }
}

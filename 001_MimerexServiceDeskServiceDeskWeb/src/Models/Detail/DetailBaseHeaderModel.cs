using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail
{
    /// <summary>
    /// Base of the header of a detail page: the record's id, the header block and the tabs, of
    /// which ActiveTab is shown. Each detail builds its own tabs.
    /// </summary>
    public abstract class DetailBaseHeaderModel
    {
        public int Id { get; set; }
        public DetailBaseHeaderInfoModel Header { get; set; }
        public List<DetailBaseTabModel> Tabs { get; set; }
        public string ActiveTab { get; set; }

        public abstract List<DetailBaseTabModel> LoadTabs();
    }
}

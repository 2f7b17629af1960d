using System;
using System.Collections.Generic;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail
{
    /// <summary>
    /// Base for detail pages; the EmptyDetail* members give the icon and text shown when there is
    /// no record to display.
    /// </summary>
    public abstract class DetailBaseModel
    {
        public virtual string EmptyDetailIconName { get; set; }
        public virtual string EmptyDetailText { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public DetailType Type { get; set; }
        public string Tab { get; set; }
        public bool ShowFirstTimeNotificationForRequester { get; set; } = false;

    }

    public abstract class DetailBaseContentModel
    {
        public string ActiveTab { get; set; }
        public DetailBaseTabDetailModel TabDetail { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// Each derived content model builds the model for the tab in ActiveTab.
        /// </summary>
        public abstract DetailBaseTabDetailModel LoadTabDetail();
    }

    public class DetailBaseHeaderInfoModel
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class DetailBaseTabDetailModel
    {
        public bool NewPage { get; set; }
        public string Path { get; set; }
    }

    public class CustomViewTabModel : DetailBaseTabDetailModel
    {
        public string Url { get; set; }
        public CustomViewTabModel(API.Common.Model.CustomApps.EntityTabShowResult customTab)
        {
            Url = customTab.Url;
            // Every custom tab renders through the same partial view, which shows the given Url.
            Path = "~/Views/Ticket/Detail/_CustomView.cshtml";
        }
    }

    public class DetailBaseTabModel
    {
        /// <summary>
        /// Common tab that loads its content from url; LogMode defaults to ModeSwitch.
        /// </summary>
        public DetailBaseTabModel(string name, string displayName, string url, API.SD.Act.TicketLogMode logMode = API.SD.Act.TicketLogMode.ModeSwitch, TabIcon icon = null)
        {
            this.Name = name;
            this.DisplayName = displayName;
            this.Url = url;
            this.Type = TabType.Common;
            this.LogMode = logMode;
            this.Icon = icon;
        }

        public DetailBaseTabModel(TabType type)
        {
            this.Type = type;
        }

        /// <summary>
        /// Tab driven by the onClick script rather than by a Url; Name and Url stay null.
        /// </summary>
        public DetailBaseTabModel(TabType type, string displayName, string onClick, string tabClass = "")
        {
            this.DisplayName = displayName;
            this.Type = type;
            this.OnClick = onClick;
            this.TabClass = tabClass;
        }

        public string Name { get; set; }
        public TabType Type { get; set; }
        public string OnClick { get; set; }
        public string DisplayName { get; set; }
        public bool Active { get; set; }
        public TabIcon Icon { get; set; }
        public string Url { get; set; }
        public List<DetailBaseTabModel> ChildTabs { get; set; }
        public int? TabCount { get; set; }
        public string TabClass { get; internal set; }
        /// <summary>
        /// True by default; ChildTabs starts as null.
        /// </summary>
        public bool SingleTab { get; set; } = true;
        public API.SD.Act.TicketLogMode LogMode { get; set; }
    }

    public class TabIcon
    {
        public string Name { get; set; }
        public string HandlerName { get; set; }
        public string Description { get; set; }
    }
}

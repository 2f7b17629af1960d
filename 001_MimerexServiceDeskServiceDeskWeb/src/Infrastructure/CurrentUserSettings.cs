using Mimerex.API.Common;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    /// <summary>
    /// The signed-in person's own display settings. Each is kept as his ProfileValue under the
    /// setting's name (flags and numbers as the number, texts as the text); a setting he never
    /// chose reads as its default.
    /// </summary>
    public static class CurrentUserSettings
    {
        public static UserSetting<bool> AdminNavigationCollapsed { get; } = Flag("AdminNavigationCollapsed");
        public static UserSetting<bool> AdminObjectTemplatesShowedAsGrid { get; } = Flag("AdminObjectTemplatesShowedAsGrid");
        public static UserSetting<bool> AdminProcessesListOrDiagram { get; } = Flag("AdminProcessesListOrDiagram");
        public static UserSetting<bool> AdminSectionShowedAsGrid { get; } = Flag("AdminSectionShowedAsGrid");
        public static UserSetting<bool> DetailHorizontal { get; } = Flag("DetailHorizontal");
        public static UserSetting<bool> ProductDetailHorizontal { get; } = Flag("ProductDetailHorizontal");
        public static UserSetting<bool> SdNavigationCollapsed { get; } = Flag("SdNavigationCollapsed");
        public static UserSetting<bool> ShowGridLines { get; } = Flag("ShowGridLines");
        public static UserSetting<bool> SmallGridSize { get; } = Flag("SmallGridSize");
        public static UserSetting<bool> TicketsDetailedTiles { get; } = Flag("TicketsDetailedTiles");

        /// <summary>
        /// ThemeColor.ThemeId; Unset (-1) until the person picks a theme.
        /// </summary>
        public static UserSetting<int> ThemeColor { get; } = Number("ThemeColor", -1);

        /// <summary>
        /// TicketsGrid.TicketMarkBehavior; by default the tickets to solve are marked.
        /// </summary>
        public static UserSetting<int> TicketMarkBehavior { get; } = Number("TicketMarkBehavior", 1);

        public static UserSetting<string> NewFeaturesInfoLastVersion { get; } = Text("NewFeaturesInfoLastVersion");
        public static UserSetting<string> ObjectDetailGridWidth { get; } = Text("ObjectDetailGridWidth");
        public static UserSetting<string> ObjectDetailTreeWidth { get; } = Text("ObjectDetailTreeWidth");
        /// <summary>
        /// Comma-separated ids of the relation types shown.
        /// </summary>
        public static UserSetting<string> ObjectRelationTypesShown { get; } = Text("ObjectRelationTypesShown");
        public static UserSetting<string> TicketDetailGridWidth { get; } = Text("TicketDetailGridWidth");
        public static UserSetting<string> TicketDetailHeight { get; } = Text("TicketDetailHeight");
        public static UserSetting<string> TicketDetailTilesWidth { get; } = Text("TicketDetailTilesWidth");

        private static UserSetting<bool> Flag(string name)
        {
            return new UserSetting<bool>(name, v => v.IntValue.HasValue ? v.IntValue.Value != 0 : false, (v, value) => v.IntValue = value ? 1 : 0);
        }

        private static UserSetting<int> Number(string name, int defaultValue)
        {
            return new UserSetting<int>(name, v => v.IntValue ?? defaultValue, (v, value) => v.IntValue = value);
        }

        private static UserSetting<string> Text(string name)
        {
            return new UserSetting<string>(name, v => v.StringValue, (v, value) => v.StringValue = value);
        }
    }

    /// <summary>
    /// One setting of the signed-in person (CurrentUserSettings).
    /// </summary>
    public class UserSetting<T>
    {
        private readonly string _name;
        private readonly Func<ProfileValue, T> _read;
        private readonly Action<ProfileValue, T> _write;

        public UserSetting(string name, Func<ProfileValue, T> read, Action<ProfileValue, T> write)
        {
            _name = name;
            _read = read;
            _write = write;
        }

        public T Value
        {
            get
            {
                return _read(ProfileValue.Get(PersonPrincipal.CurrentPersonId, _name) ?? new ProfileValue());
            }
            set
            {
                var stored = new ProfileValue();
                _write(stored, value);
                ProfileValue.InsertOrUpdate(PersonPrincipal.CurrentPersonId, _name, stored.StringValue, stored.IntValue);
            }
        }
    }
}

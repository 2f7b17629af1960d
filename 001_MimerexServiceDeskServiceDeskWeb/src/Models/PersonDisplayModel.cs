/*
 * Carries the current user's display preferences between the settings store and an edit form. The
 * constructor copies each value from `CurrentUserSettings`, and `Execute` writes them all back in
 * the same pairing. The ticket-mark choice is exposed as a string and stored as an int; the
 * private `TicketMarkBehaviorId` property converts between the two.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using AutoMapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	public class PersonDisplayModel
	{
		public string TicketMarkBehavior { get; set; }


        public bool ShowThemePicker()
		{
			return DbProperty.WebApp_AllowThemeChange;
		}

		/// <summary>
		/// Maps "none" to 0 and "toSolve" to 1; any other string, including null, maps to 2. The
		/// setter maps 0 and 1 back, and any other number to "all". Unknown values therefore
		/// round-trip as 2 and "all".
		/// </summary>
		private int TicketMarkBehaviorId
		{
			get
			{
				switch(TicketMarkBehavior)
				{
					case "none":
						return 0;
					case "toSolve":
						return 1;
					default:
						return 2;
				}
			}
			set
			{
				switch(value)
				{
					case 1:
						TicketMarkBehavior = "toSolve";
						break;
					case 0:
						TicketMarkBehavior = "none";
						break;
					default:
						TicketMarkBehavior = "all";
						break;
				}
			}
		}
		public bool SmallGridSize { get; set; }

        private int PersonId { get; set; }

		public bool ShowLines { get; set; }
		public bool DetailedTiles { get; set; }
        public bool DetailHorizontal { get; set; }
        public bool ProductDetailHorizontal { get; set; }

        public int SelectedColorThemeId { get; set; }
		/// <summary>
		/// Built with a fixed argument and not loaded from or saved to the settings; only
		/// `SelectedColorThemeId` is persisted.
		/// </summary>
		public ThemeColor Theme { get; set; } = new ThemeColor(false);


        public PersonDisplayModel()
        {            
            PersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;
            // Assigns through the private property so the stored int becomes the form's string
            // value.
            TicketMarkBehaviorId = CurrentUserSettings.TicketMarkBehavior.Value;
            SmallGridSize = CurrentUserSettings.SmallGridSize.Value;
            ShowLines = CurrentUserSettings.ShowGridLines.Value;
            DetailedTiles = CurrentUserSettings.TicketsDetailedTiles.Value;
            DetailHorizontal = CurrentUserSettings.DetailHorizontal.Value;
            ProductDetailHorizontal = CurrentUserSettings.ProductDetailHorizontal.Value;
            // The selected theme is converted to its int value for binding; `UpdateProfileValues`
            // stores that int back.
            SelectedColorThemeId = (int) ThemeColor.GetSelectedTheme();
		}

        public void Execute()
		{
			UpdateProfileValues();
        }

        public void UpdateProfileValues()
        {
            // Reading the private property converts the posted string back to 0, 1 or 2 before
            // storing.
            CurrentUserSettings.TicketMarkBehavior.Value = TicketMarkBehaviorId;
            CurrentUserSettings.SmallGridSize.Value = SmallGridSize;
            CurrentUserSettings.ShowGridLines.Value = ShowLines;
            CurrentUserSettings.TicketsDetailedTiles.Value = DetailedTiles;
            CurrentUserSettings.DetailHorizontal.Value = DetailHorizontal;
            CurrentUserSettings.ProductDetailHorizontal.Value = ProductDetailHorizontal;
            CurrentUserSettings.ThemeColor.Value = SelectedColorThemeId;
        }
	}
}

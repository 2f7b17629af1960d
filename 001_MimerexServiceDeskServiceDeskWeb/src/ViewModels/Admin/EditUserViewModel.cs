/*
 * Carries a person's editable profile fields for the admin user editor, with validation and a
 * localized display label, and declares an AutoMapper map from these fields onto the tPerson
 * database entity. Contact, organization, locale and directory-source flags sit beside the
 * app-account fields, and AppAccountTypeField takes one of the nested enum's two values, Aad or
 * Other.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using AutoMapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin
{
	public class EditUserViewModel
	{
		/// <summary>
		/// Model validation fails when sPerson is empty or missing, and its label is read from the
		/// Localization resources under the "Person" key.
		/// </summary>
		[Required]
		[Display(Name = "Person", ResourceType = typeof(Localization))]
		public string sPerson { get; set; }

		public int iPersonId { get; set; }

		public string sPersonLogin { get; set; }

		public string sPersonMobile { get; set; }

		public string sPersonEmail { get; set; }

		public string Email2 { get; set; }

        public string sPersonPhone { get; set; }

		public string Phone2 { get; set; }

        public string mPersonContact { get; set; }

		public int? liAccountId { get; set; }

        public string Organization { get; set; }

		public string sPersonDepartment { get; set; }

		public string sPersonWorkPosition { get; set; }

		public string sPersonOffice { get; set; }

		public int? liPersonManagerPersonId { get; set; }

        public int? liPersonDelegatePersonId { get; set; }

        public string sPersonPersonalNumber { get; set; }

        public CustomColumns customCols { get; set; }

		public int? iPersonLocaleId { get; set; }

        public string TimeZone { get; set; }

		public bool bPersonAccountDisabled { get; set; }

        public bool bPersonShared { get; set; }

        public bool bHidden { get; set; }

        public bool IsFromAd { get; set; }

        public bool IsFromAad { get; set; }

        public string AadAppClientId { get; set; }

        public string AadAppTenantId { get; set; }

        public bool App { get; set; }

        public bool AppAccountChoiceDisabled { get; set; }

        public AppAccountType AppAccountTypeField { get; set; }
        public enum AppAccountType
        {
            Aad,
            Other
        }

        /// <summary>
        /// This profile declares only the direction from this view model to tPerson, and AutoMapper
        /// pairs members whose names match.
        /// </summary>
        class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
                : base()
            {
                CreateMap<EditUserViewModel, tPerson>();
            }
        }
    }
}

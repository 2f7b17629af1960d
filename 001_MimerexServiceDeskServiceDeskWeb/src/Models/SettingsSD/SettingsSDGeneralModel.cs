/*
 * Maps three service desk settings held in DbProperty to a form model and back. It also builds the
 * list of submission method choices, with the stored method preselected.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsSD
{
    public class SettingsSDGeneralModel
    {
        public Int32 SubmissionMethod { get; set; }
        public String DefaultHtmlFontStyle { get; set; }
        public bool ShowUsersPresence { get; set; }
        public bool DisableShowUsersPresence { get; set; }

        public static SettingsSDGeneralModel Get()
        {
            return new SettingsSDGeneralModel
            {
                SubmissionMethod = DbProperty.ServiceDesk_SubmissionMethod,
                DefaultHtmlFontStyle = DbProperty.ServiceDesk_HtmlStyle,
                ShowUsersPresence = DbProperty.WebApp_ShowUsersPresence
            };
        }

        /// <summary>
        /// Builds a fresh list on each read, and an item is Selected only when its value equals
        /// SubmissionMethod; for example, 4 selects Letter. The -1 empty entry is never marked as
        /// selected. Methods such as 1, 7 or 9 have no entry, so for them nothing is selected.
        /// </summary>
        public IEnumerable<System.Web.Mvc.SelectListItem> AllTypes
        {
            get
            {
                return new List<SelectListItem>
                {
                    new SelectListItem { Selected = false, Value = "-1", Text = Localization.EmptyValue },
                    new SelectListItem { Selected = (this.SubmissionMethod == 2), Value = "2", Text = Localization.PhoneCall },
                    new SelectListItem { Selected = (this.SubmissionMethod == 3), Value = "3", Text = Localization.Meeting },
                    new SelectListItem { Selected = (this.SubmissionMethod == 4), Value = "4", Text = Localization.Letter },
                    new SelectListItem { Selected = (this.SubmissionMethod == 5), Value = "5", Text = Localization.VoiceMessage },
                    new SelectListItem { Selected = (this.SubmissionMethod == 6), Value = "6", Text = Localization.WrittenMessage },
                    new SelectListItem { Selected = (this.SubmissionMethod == 8), Value = "8", Text = Localization.Note },
                    new SelectListItem { Selected = (this.SubmissionMethod == 10), Value = "10", Text = Localization.Other }
                };
            }
        }

        /// <summary>
        /// Assigns the three properties in order and returns true once they are done;
        /// DisableShowUsersPresence is not stored.
        /// </summary>
        public static bool Save(SettingsSDGeneralModel model)
        {
            DbProperty.ServiceDesk_SubmissionMethod = model.SubmissionMethod;
            DbProperty.ServiceDesk_HtmlStyle = model.DefaultHtmlFontStyle;
            DbProperty.WebApp_ShowUsersPresence = model.ShowUsersPresence;
            return true;
        }
    }
}

/*
 * Holds the password policy (complexity flag, history count, minimum and maximum age in days, and
 * minimum length) and moves it between DbProperty storage and the settings form. Get copies the
 * five stored values into a new model. Save writes all five back and returns true in every case.
 * Each Display attribute takes its label from the Localization resources, looked up by the key it
 * names.
 */
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    using Mimerex.API.Common;

    public class SettingsPasswordPolicyModel
    {
        [Display(Name = @"PasswordComplexity", ResourceType = typeof(Resources.Localization))]
        public bool PasswordComplexity { get; set; }
        [Display(Name = @"PasswordHistoryCount", ResourceType = typeof(Resources.Localization))]
        public int PasswordHistoryCount { get; set; }
        [Display(Name = @"PasswordMaximumAgeDays", ResourceType = typeof(Resources.Localization))]
        public int PasswordMaximumAgeDays { get; set; }
        [Display(Name = @"PasswordMinimumAgeDays", ResourceType = typeof(Resources.Localization))]
        public int PasswordMinimumAgeDays { get; set; }
        [Display(Name = @"PasswordMinimumLength", ResourceType = typeof(Resources.Localization))]
        public int PasswordMinimumLength { get; set; }

        public static SettingsPasswordPolicyModel Get()
        {
            return new SettingsPasswordPolicyModel()
            {
                PasswordComplexity = DbProperty.PasswordComplexity,
                PasswordHistoryCount = DbProperty.PasswordHistoryCount,
                PasswordMaximumAgeDays = DbProperty.PasswordMaximumAgeDays,
                PasswordMinimumAgeDays = DbProperty.PasswordMinimumAgeDays,
                PasswordMinimumLength = DbProperty.PasswordMinimumLength
            };
        }

        /// <summary>
        /// Values are written exactly as posted, because this method runs no range checks and does
        /// not compare the minimum age with the maximum age.
        /// </summary>
        public static bool Save(SettingsPasswordPolicyModel model)
        {
            DbProperty.PasswordComplexity = model.PasswordComplexity;
            DbProperty.PasswordHistoryCount = model.PasswordHistoryCount;
            DbProperty.PasswordMaximumAgeDays = model.PasswordMaximumAgeDays;
            DbProperty.PasswordMinimumAgeDays = model.PasswordMinimumAgeDays;
            DbProperty.PasswordMinimumLength = model.PasswordMinimumLength;

            return true;
        }
    }
}

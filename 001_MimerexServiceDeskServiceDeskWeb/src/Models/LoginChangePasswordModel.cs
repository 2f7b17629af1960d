/*
 * Holds the fields of the form for changing the password while logging in, together with the
 * CAPTCHA decision made when the model is built. The constructor creates a LoginProtection from
 * the configured CAPTCHA private key and copies its UseCAPTCHA answer. Building the model can
 * therefore query the login-delay procedure.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using System.ComponentModel.DataAnnotations;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class LoginChangePasswordModel
    {
        #region Properies
        public LoginProtection LoginProtection;
        public bool UseCAPTCHA;

        /// <summary>
        /// Only Username is Required. The three password fields carry NoTrim and no Required, so
        /// any checks on their values happen outside this class.
        /// </summary>
        [Required]
        [Display(ResourceType = typeof(Resources.Localization), Name = "LoginName")]
        public string Username { get; set; }
        [Display(ResourceType = typeof(Resources.Localization), Name = "CurrentPassword")]
        [NoTrim]
        public string CurrentPassword { get; set; }
        [Display(ResourceType = typeof(Resources.Localization), Name = "NewPassword")]
        [NoTrim]
        public string NewPassword { get; set; }
        [Display(ResourceType = typeof(Resources.Localization), Name = "NewPasswordAgain")]
        [NoTrim]
        public string NewPasswordAgain { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "LoginPermanently")]
        public bool InfiniteLogin { get; set; }

        #endregion

        #region Constructors
        public LoginChangePasswordModel()
        {
            LoginProtection = new LoginProtection(DbProperty.CAPTCHAPrivateKey);
            UseCAPTCHA = LoginProtection.UseCAPTCHA;
        }
        #endregion
    }
}

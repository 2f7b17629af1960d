/*
 * Holds the plain login form: user name, password, permanent-login flag and the default
 * authentication domain. The constructor reads the default domain and the CAPTCHA private key from
 * DbProperty and takes UseCAPTCHA from a fresh LoginProtection, so each new instance repeats those
 * reads.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using System.ComponentModel.DataAnnotations;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class LoginModel
    {
        #region Properies
        public LoginProtection LoginProtection;
        public bool UseCAPTCHA;

        [Required]
        [Display(ResourceType = typeof(Resources.Localization), Name = "LoginName")]
        public string Username { get; set; }
        [Display(ResourceType = typeof(Resources.Localization), Name = "Password")]
        [NoTrim]
        public string Password { get; set; }
        /// <summary>
        /// This field has no Display attribute, and the constructor fills it from the settings.
        /// </summary>
        public string DefaultDomain { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "LoginPermanently")]
        public bool InfiniteLogin { get; set; }

        #endregion

        #region Constructors
        public LoginModel()
        {
            DefaultDomain = DbProperty.Authentication_DefaultDomain;
            LoginProtection = new LoginProtection(DbProperty.CAPTCHAPrivateKey);
            UseCAPTCHA = LoginProtection.UseCAPTCHA;
        }
        #endregion
    }
}

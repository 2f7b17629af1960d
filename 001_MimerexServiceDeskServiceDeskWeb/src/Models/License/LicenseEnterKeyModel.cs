using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Mimerex.ActivationKey;
using Mimerex.ActivationKey.Modules;
using Mimerex.API.Common;
using Mimerex.Global;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.License
{
    /// <summary>
    /// Model for Users/License/EnterKey view
    /// </summary>
    public class LicenseEnterKeyModel
    {
        /// <summary>
        /// Activation key
        /// </summary>
        [Required]
        [Display(Name = "ActivationKey", ResourceType = typeof(Resources.Localization))]
        public string ActivationKey { get; set; }

        /// <summary>
        /// Must be filled if IsKeyNewerThanCurrent is true.
        /// </summary>
        public bool? OverwriteNewerKey { get; set; }

        /// <summary>
        /// Flag to notify the new key was loaded correctly.
        /// </summary>
        public bool IsKeyValid { get; private set; }

        /// <summary>
        /// Flag to notify the new key is newer than the previous one.
        /// </summary>
        public bool IsKeyNewerThanCurrent { get; private set; }

        /// <summary>
        /// Flag to notify all modules are expired. It means no module is valid anymore.
        /// </summary>
        public bool IsKeyExpiredCompletely { get; private set; }

        /// <summary>
        /// Flag to notify at least one of the loaded modules is expired.
        /// </summary>
        public bool IsKeyExpiredPartialy { get; private set; }

        /// <summary>
        /// List of modules expired:
        /// - IsKeyExpiredPartialy is false: IEnumerable is empty
        /// - IsKeyExpiredPartialy is true: IEnumerable contains just modules expired from the loaded key
        /// 
        /// </summary>
        public IEnumerable<string> ExpiredModules { get; private set; }

        /// <summary>
        /// Parameters constructor
        /// </summary>
        public LicenseEnterKeyModel()
        {
            OverwriteNewerKey = null;
            IsKeyValid = false;
            IsKeyNewerThanCurrent = false;
            IsKeyExpiredPartialy = false;
            IsKeyExpiredCompletely = false;
            ExpiredModules = new List<string>(); // initialize this list that it is never null
        }

        /// <summary>
        /// Parses the string ActivationKey loaded in the property ActivationKey.
        /// It fills other properties.
        /// </summary>
        public void ParseKey()
        {
            // removes leading and trailing white characters
            ActivationKey = ActivationKey.Trim();

            // A failed load is swallowed below; validity is judged only by isKeyLoaded afterwards,
            // so a malformed key yields IsKeyValid false instead of an exception.
            var newKey = new Mimerex.ActivationKey.ActivationKey();
            try
            {
                newKey.LoadKey(ActivationKey);
            }
            catch (ActivationKeyException)
            {
                //klic nemohl byt nacten
            }
            IsKeyValid = newKey.isKeyLoaded();

            // The stored key is loaded fresh from the database so the comparison is against what
            // is persisted, not against any cached key.
            var currKey = new Mimerex.ActivationKey.ActivationKey();
            using (var scope = Infrastructure.Data.ConnectionScope.Get())
            {
                currKey.LoadKey(scope.LegacyConnection);
            }

            // The new key counts as newer when the stored key is empty or has no creation date, so
            // a first activation never asks for overwrite confirmation.
            IsKeyNewerThanCurrent = newKey.isKeyLoaded() && ((newKey.KeyCreated > currKey.KeyCreated)
                || string.IsNullOrEmpty(currKey.Content) || currKey.KeyCreated == null);

            var modules = newKey.GetAllActivatedModules();

            // Completely expired means no module is either unlimited or dated today or later; a
            // module dated today is still valid. An empty module list also counts as completely
            // expired.
            IsKeyExpiredCompletely = !modules.Any(m => (m.GetTimeLimited() && m.GetModuleDate() >= DateTime.Today)
                || !m.GetTimeLimited());

            if (!IsKeyExpiredCompletely)
            {
                // Only time-limited modules with a date before today are listed; unlimited modules
                // never appear here.
                ExpiredModules = modules.Where(m => m.GetTimeLimited() && m.GetModuleDate() < DateTime.Today)
                    .Select(m =>
                    {
                        try
                        {
                            // throws NotImplementedException if module id is unknown
                            return ModuleInfo.GetOfficialName((ModuleInfo.ModuleId)m.GetModuleNo());
                        }
                        catch (NotImplementedException)
                        {
                            // Unknown module numbers map to an empty name and are filtered out
                            // below, so they never reach the list shown to the user.
                            return string.Empty;
                        }
                    })
                    .Where(m => !string.IsNullOrWhiteSpace(m)); // removes all invalid/unknown modules

                // ExpiredModules is a deferred query, so this Any and every later enumeration
                // rerun the name lookup against the current date.
                IsKeyExpiredPartialy = ExpiredModules.Any();
            }
        }

        /// <summary>
        /// Records current loaded key to database as new valid key.
        /// </summary>
        public void SaveKey()
        {
            // Nothing is written unless ParseKey found the key loadable, so ParseKey must run
            // before SaveKey.
            if (IsKeyValid)
            {
                using (var scope = Infrastructure.Data.ConnectionScope.Get())
                {
                    // The update has no WHERE clause, so every row of tDb receives the new key.
                    scope.Connection.Execute("update tDb set sDbActivation=@key", new { key = this.ActivationKey }, scope.Transaction);

                    DbProperty.RegisterCustomer = true;
                }
            }
        }
    } // class
}

using Mimerex.API.Utils;
using Mimerex.ActivationKey.Modules;
using Mimerex.Context;
using Mimerex.Global;

namespace Mimerex.API.Common
{
    /// <summary>
    /// The licence check of the library: the activation key stored in the database
    /// (Mimerex.ActivationKey), loaded once and kept in CacheUtil, tells which modules are
    /// activated.
    /// </summary>
    public static class Activation
    {
        private const string KeyCacheId = "API.ActivationKey";
        private const int KeyCacheMinutes = 60;

        public static bool IsModuleActivated(ModuleInfo.ModuleId moduleId)
        {
            return Key.CheckModuleValidity((int)moduleId);
        }

        /// <summary>
        /// The module's licence as the key grants it (for example AssetLicense with its computer
        /// count); null when the key does not grant the module.
        /// </summary>
        public static LicenseModule GetModule(ModuleInfo.ModuleId moduleId)
        {
            return Key.GetModule((int)moduleId);
        }

        private static Mimerex.ActivationKey.ActivationKey Key
        {
            get { return CacheUtil.GetOrCreateCachedItem(KeyCacheId, LoadKey, KeyCacheMinutes); }
        }

        private static Mimerex.ActivationKey.ActivationKey LoadKey()
        {
            using (var scope = MimerexContext.GetConnectionScope())
            {
                var key = new Mimerex.ActivationKey.ActivationKey();
                key.LoadKey(scope.LegacyConnection, scope.LegacyTransaction);
                return key;
            }
        }
    }
}

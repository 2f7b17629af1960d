/*
 * Exposes the product activation key, per-module activation flags and a few license-related
 * counts. The key is loaded from the database by LoadActivationKeyFromDb and kept in the shared
 * cache under one id, so every Is...Activated property reads the cached key rather than the
 * database. RefreshCachedKey drops that cache entry, so the next Key access reloads it.
 */
using System;
using System.Data.SqlClient;
using Mimerex.ActivationKey;
using Mimerex.API.Common;
using Mimerex.API.Internal;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using static Mimerex.API.Utils.CacheUtil;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
	public static class ActivationHelper
	{
    private const string KeyCacheId = "ActivationKey";

		/// <summary>
		/// Each read goes through the cache: on a miss LoadActivationKeyFromDb runs, and its result
		/// is stored with 60 as the lifetime argument.
		/// </summary>
		public static Mimerex.ActivationKey.ActivationKey Key => GetOrCreateCachedItem(KeyCacheId, LoadActivationKeyFromDb, 60);

		public static void RefreshCachedKey()
		{
			RemoveItem(KeyCacheId);
		}

		public static DateTime GetSdDbUserCountLastUpdate()
		{
			DateTime value = DbProperty.ServiceDesk_UserCount_LastUpdate;
			// A stored DateTime.MinValue is treated as no value, so the current UTC time,
			// converted to user-local, is returned instead.
			if (value == DateTime.MinValue)
				return DateTime.UtcNow.ToUserLocal();

			return value.ToUserLocal();
		}

		public static int GetAmDbComputerCount()
		{
			int value = CheckSettings.GetComputersCount();
			return value;
		}

		public static int GetAmDbOtherObjectCount()
		{
			return CheckSettings.GetOtherObjectsCount();
		}

		private static Mimerex.ActivationKey.ActivationKey LoadActivationKeyFromDb()
		{
			// The key is read through the scope's legacy connection and transaction, and the scope
			// is disposed once the key is built.
			using (ScopeInfo dsc = ConnectionScope.Get())
			{
				var activationKey = new Mimerex.ActivationKey.ActivationKey();
				activationKey.LoadKey(dsc.LegacyConnection, dsc.LegacyTransaction);
				return activationKey;
			}
		}

		/// <summary>
		/// The non-short-circuit | runs both module checks, and the flag is true if either module
		/// is valid.
		/// </summary>
		public static bool IsSdActivated => Key.CheckModuleValidity(1443) | Key.CheckModuleValidity(428);
		public static bool IsAmActivated => Key.CheckModuleValidity(1253);
		public static bool IsAttendanceActivated => Key.CheckModuleValidity(943);
		public static bool IsElectronicHandoverFormsActivated => Key.CheckModuleValidity(2748);
		public static bool IsMemcActivated => Key.CheckModuleValidity(2675);
		public static bool IsSdFeedbackActivated => Key.CheckModuleValidity(2290);
		public static bool IsConfigurationManagementActivated => Key.CheckModuleValidity(1533);
		public static bool IsSdCustomAppsActivated => Key.CheckModuleValidity(3860);
		public static bool IsAmCustomAppsActivated => Key.CheckModuleValidity(3348);
		public static bool IsSAMAssistantActivated => Key.CheckModuleValidity(2862);
		public static bool IsSDAdvancedWorkflowActivated => Key.CheckModuleValidity(2890);
		public static bool IsInventoryAuditsActivated => Key.CheckModuleValidity(3105);

		public static bool IsTeamsAddinActivated => Key.CheckModuleValidity(3980);

		public static bool IsSDEnterpriseApiActivated => Key.CheckModuleValidity(3133);

		public static bool IsStandardHWSWRequestFormActivated => Key.CheckModuleValidity(2670);

		public static bool IsServiceDeskAIAssistantActivated => Key.CheckModuleValidity(1498);
	}
}

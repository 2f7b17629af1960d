namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Dapper;
	using Dapper.Contrib.Extensions;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;


	/// <summary>
	/// Database object 'dbo.tSwProfile': a software profile, the products a computer may, must or
	/// must not have (tSwProfileProduct, presence 1 optional, 2 obligatory, 3 forbidden). A profile
	/// may include other profiles (tSwProfileSwProfile); the products of an included profile are
	/// kept in tSwProfileProduct too, marked with liMemberSwProfileId, and are refreshed whenever
	/// the included profile or the inclusion changes.
	/// </summary>
	[Table("dbo.tSwProfile")]
	public class tSwProfile
	{
		/// <summary>Database field 'dbo.tSwProfile.iSwProfileId'</summary>
		[Key]
		public virtual int iSwProfileId { get; set; }

		/// <summary>Database field 'dbo.tSwProfile.sSwProfile'</summary>
		public virtual string sSwProfile { get; set; }

		/// <summary>Database field 'dbo.tSwProfile.mDescription'</summary>
		public virtual string mDescription { get; set; }

		/// <summary>Database field 'dbo.tSwProfile.mNotes'</summary>
		public virtual string mNotes { get; set; }

		/// <summary>Database field 'dbo.tSwProfile.bMemberSwProfile'</summary>
		public virtual bool bMemberSwProfile { get; set; }

		/// <summary>Id and name of the profile, or null when it does not exist.</summary>
		public static tblDict.SuggestDictModel SuggestName(int id)
		{
			using (var scope = ConnectionScope.Get())
			{
				return scope.Connection.QueryFirstOrDefault<tblDict.SuggestDictModel>("SELECT iSwProfileId Id, sSwProfile Name FROM tSwProfile WHERE iSwProfileId = @id", new { id }, scope.Transaction);
			}
		}

		/// <summary>True when another profile than the given one has this name.</summary>
		public static bool NameAlreadyTaken(int id, string name)
		{
			using (var scope = ConnectionScope.Get())
			{
				return scope.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM tSwProfile WHERE sSwProfile = @name AND iSwProfileId <> @id", new { id, name }, scope.Transaction) > 0;
			}
		}

		/// <summary>True when another profile includes this one.</summary>
		public static bool ProfileUsed(int id)
		{
			using (var scope = ConnectionScope.Get())
			{
				return scope.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM tSwProfileSwProfile WHERE liMemberSwProfileId = @id", new { id }, scope.Transaction) > 0;
			}
		}

		/// <summary>Stores the profile; a new one (id 0) gets its id set.</summary>
		public static void CreateOrUpdate(tSwProfile profile)
		{
			using (var scope = ConnectionScope.Get())
			{
				var parameters = new { profile.iSwProfileId, profile.sSwProfile, profile.mDescription, profile.mNotes, profile.bMemberSwProfile };
				if (profile.iSwProfileId == 0)
				{
					profile.iSwProfileId = scope.Connection.ExecuteScalar<int>(@"INSERT INTO tSwProfile (sSwProfile, mDescription, mNotes, bMemberSwProfile) VALUES (@sSwProfile, @mDescription, @mNotes, @bMemberSwProfile);
SELECT CAST(SCOPE_IDENTITY() AS int)", parameters, scope.Transaction);
				}
				else
				{
					scope.Connection.Execute("UPDATE tSwProfile SET sSwProfile = @sSwProfile, mDescription = @mDescription, mNotes = @mNotes, bMemberSwProfile = @bMemberSwProfile WHERE iSwProfileId = @iSwProfileId", parameters, scope.Transaction);
				}
			}
		}

		/// <summary>Deletes the profiles (comma-separated ids) with their products and inclusions.</summary>
		public static void Delete(string ids)
		{
			var profileIds = ToIds(ids);
			if (profileIds.Count == 0)
			{
				return;
			}
			using (var scope = ConnectionScope.Get())
			{
				scope.BeginTransaction();
				try
				{
					var containers = scope.Connection.Query<int>("SELECT DISTINCT liSwProfileId FROM tSwProfileSwProfile WHERE liMemberSwProfileId IN @profileIds AND liSwProfileId NOT IN @profileIds", new { profileIds }, scope.Transaction).ToList();
					scope.Connection.Execute("DELETE FROM tSwProfileProduct WHERE liSwProfileId IN @profileIds OR liMemberSwProfileId IN @profileIds", new { profileIds }, scope.Transaction);
					scope.Connection.Execute("DELETE FROM tSwProfileSwProfile WHERE liSwProfileId IN @profileIds OR liMemberSwProfileId IN @profileIds", new { profileIds }, scope.Transaction);
					scope.Connection.Execute("DELETE FROM tSwProfile WHERE iSwProfileId IN @profileIds", new { profileIds }, scope.Transaction);
					foreach (int container in containers)
					{
						Refresh(scope, container, new HashSet<int>());
					}
					scope.CommitTransaction();
				}
				catch (Exception)
				{
					scope.RollbackTransaction();
					throw;
				}
			}
		}

		/// <summary>Adds the product (id as text) to the profile with the presence.</summary>
		public static void AddProduct(int profileId, string productId, int presenceId)
		{
			using (var scope = ConnectionScope.Get())
			{
				scope.Connection.Execute("INSERT INTO tSwProfileProduct (liSwProfileId, liProductId, liSwPresenceId, liMemberSwProfileId) VALUES (@profileId, @productId, @presenceId, NULL)",
					new { profileId, productId = int.Parse(productId.Trim()), presenceId }, scope.Transaction);
				RefreshContainers(scope, profileId, new HashSet<int>());
			}
		}

		/// <summary>Removes the products (comma-separated ids) that the profile holds itself.</summary>
		public static void RemoveProduct(int profileId, string ids)
		{
			using (var scope = ConnectionScope.Get())
			{
				scope.Connection.Execute("DELETE FROM tSwProfileProduct WHERE liSwProfileId = @profileId AND liMemberSwProfileId IS NULL AND liProductId IN @productIds",
					new { profileId, productIds = ToIds(ids) }, scope.Transaction);
				RefreshContainers(scope, profileId, new HashSet<int>());
			}
		}

		/// <summary>Sets the presence of the products (comma-separated ids) that the profile holds itself.</summary>
		public static void ChangeProductPresence(int profileId, string ids, int presenceId)
		{
			using (var scope = ConnectionScope.Get())
			{
				scope.Connection.Execute("UPDATE tSwProfileProduct SET liSwPresenceId = @presenceId WHERE liSwProfileId = @profileId AND liMemberSwProfileId IS NULL AND liProductId IN @productIds",
					new { profileId, presenceId, productIds = ToIds(ids) }, scope.Transaction);
				RefreshContainers(scope, profileId, new HashSet<int>());
			}
		}

		/// <summary>Makes the profiles (comma-separated ids) included in the profile.</summary>
		public static void AddProfileRelations(int profileId, string ids)
		{
			using (var scope = ConnectionScope.Get())
			{
				foreach (int memberId in ToIds(ids).Where(m => m != profileId))
				{
					scope.Connection.Execute(@"INSERT INTO tSwProfileSwProfile (liSwProfileId, liMemberSwProfileId)
SELECT @profileId, @memberId WHERE NOT EXISTS (SELECT * FROM tSwProfileSwProfile WHERE liSwProfileId = @profileId AND liMemberSwProfileId = @memberId)",
						new { profileId, memberId }, scope.Transaction);
				}
				Refresh(scope, profileId, new HashSet<int>());
			}
		}

		/// <summary>Removes the inclusion of the profiles (comma-separated ids) in the profile.</summary>
		public static void DeleteProfileRelations(int profileId, string ids)
		{
			using (var scope = ConnectionScope.Get())
			{
				scope.Connection.Execute("DELETE FROM tSwProfileSwProfile WHERE liSwProfileId = @profileId AND liMemberSwProfileId IN @memberIds",
					new { profileId, memberIds = ToIds(ids) }, scope.Transaction);
				Refresh(scope, profileId, new HashSet<int>());
			}
		}

		/// <summary>
		/// Rebuilds the products the profile takes from the profiles it includes (all their rows,
		/// so inclusions nest), then does the same for the profiles that include it.
		/// </summary>
		private static void Refresh(ScopeInfo scope, int profileId, HashSet<int> done)
		{
			if (!done.Add(profileId))
			{
				return;
			}
			scope.Connection.Execute("DELETE FROM tSwProfileProduct WHERE liSwProfileId = @profileId AND liMemberSwProfileId IS NOT NULL", new { profileId }, scope.Transaction);
			scope.Connection.Execute(@"INSERT INTO tSwProfileProduct (liSwProfileId, liProductId, liSwPresenceId, liMemberSwProfileId)
SELECT DISTINCT @profileId, pp.liProductId, pp.liSwPresenceId, r.liMemberSwProfileId
FROM tSwProfileSwProfile r
JOIN tSwProfileProduct pp ON pp.liSwProfileId = r.liMemberSwProfileId
WHERE r.liSwProfileId = @profileId AND r.liMemberSwProfileId <> @profileId", new { profileId }, scope.Transaction);
			RefreshContainers(scope, profileId, done);
		}

		private static void RefreshContainers(ScopeInfo scope, int profileId, HashSet<int> done)
		{
			done.Add(profileId);
			var containers = scope.Connection.Query<int>("SELECT liSwProfileId FROM tSwProfileSwProfile WHERE liMemberSwProfileId = @profileId", new { profileId }, scope.Transaction).ToList();
			foreach (int container in containers)
			{
				Refresh(scope, container, done);
			}
		}

		private static List<int> ToIds(string ids)
		{
			return (ids ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(id => id.Trim()).Where(id => id.Length > 0).Select(int.Parse).ToList();
		}
	}
}

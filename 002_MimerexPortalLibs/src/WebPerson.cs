/*
 * Resolves login credentials to a tPerson id, with 0 meaning not authorized. Application accounts
 * are matched by login, then by a SHA-1 hex of the password and a password-age check; domain users
 * are found through ftPersonFromLogin; directory-backed accounts are checked by binding to LDAP
 * with the supplied password. Every query runs on the caller's connection and transaction, and the
 * constructors only forward to Person.
 */
using Mimerex.Global;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Data.Common;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Mimerex.PortalLibs
{
    /// <summary>
    /// Summary description for WebPerson.
    /// </summary>
    public class WebPerson : Person
    {
		/// <summary>
		/// Returns the id of the first enabled, not removed App = 1 row whose login matches
		/// case-insensitively, or 0 when no row matches or the password check fails.
		/// </summary>
		public static int AuthorizeApp(SqlConnection con, SqlTransaction trans, string login, string password)
		{
			using (SqlCommand cmd = new SqlCommand(
				"SELECT iPersonId from tPerson where LOWER(sPersonLogin) = LOWER(@login) " +
				"and App = 1 and bPersonAccountDisabled = 0 and dPersonRemoved is null", con, trans))
			{
				cmd.Parameters.Add("@login", SqlDbType.NVarChar, 255).Value = login;
				using (SqlDataReader dr = cmd.ExecuteReader())
				{
					if (dr.Read())
					{
						int? personId = dr["iPersonId"] as int?;
						// The reader must be closed before CheckPassword and IsPasswordExpired run
						// further commands on the same connection.
						dr.Close();
						if (personId != null)
						{
							// Both checks must pass, a matching stored hash and an unexpired
							// password; if either fails the result is 0.
							return CheckPassword((int)personId, password, con, trans) && !IsPasswordExpired((int)personId, con, trans) ? (int)personId : 0;
						}
					}
				}
				return 0;
			}
		}

        /// <summary>
        /// Returns the id only when exactly one enabled, non-guest, non-app row matches the
        /// lowercased login; no row or several rows give 0. AdUser is true when the matched row has
        /// an AdGuid, and it keeps the first row's value even when a second row forces the result
        /// to 0.
        /// </summary>
        public static int AuthorizeUser(SqlConnection con, SqlTransaction trans, string nameWithDomain, out bool AdUser)
        {
            using (SqlCommand cmd = new SqlCommand(
@"
SELECT PFL.id, PFL.AdGuid
FROM dbo.ftPersonFromLogin(@UserWithLogin) PFL
JOIN tPerson p on PFL.id = p.iPersonId
WHERE ISNULL(PFL.AccountDisabled,0) = 0
AND ISNULL(PFL.Guest,0) = 0 AND p.App = 0", con, trans))
            {
                cmd.Parameters.Add("@UserWithLogin", SqlDbType.NVarChar, 255).Value = nameWithDomain.ToLower();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    int result = 0;
                    AdUser = false;
                    if (dr.Read())
                    {
                        result = (int)dr["id"];
                        AdUser = (!(dr["AdGuid"] == System.DBNull.Value));
                    }
                    if (dr.Read())
                    {
                        return 0;
                    }
                    else return result;
                }
            }
        }

        /// <summary>
        /// UserNotAuthorized equals the 0 that the authorize methods return on failure.
        /// </summary>
        public const int UserNotAuthorized = 0;
		public const int UserHasToChangePassword = -1;

		public WebPerson(SqlConnection con, SqlTransaction transaction, string login, string password, string ldapPath)
			: base(con, transaction, login, password, ldapPath)
		{
		}

		public WebPerson(SqlConnection con, SqlTransaction transaction, string login, string password)
			: base(con, transaction, login, password)
		{
		}

		public WebPerson(SqlConnection con, string login)
			: base(con, login)
		{
		}

		public WebPerson(SqlConnection con)
			: base(con)
		{
		}

		/// <summary>
		/// True only when exactly one row for a person without an AD GUID stores the hash of
		/// password. A null password binds DBNull, which an equality comparison under default
		/// ANSI_NULLS never matches, so the count is 0.
		/// </summary>
		public static bool CheckPassword(int personId, string password, SqlConnection con, SqlTransaction trans)
		{
			using (SqlCommand cmd = new SqlCommand(@"
                SELECT count(iPersonId) cnt
                FROM tPerson
                WHERE iPersonId = @id 
                AND sPersonPswd = @UserPassword 
                AND sPersonAdGuid IS NULL", con, trans))
			{
				cmd.Parameters.Add("@id", SqlDbType.Int).Value = personId;
				SqlParameter param = cmd.Parameters.Add("@UserPassword", SqlDbType.NVarChar, 255);
				if (password == null)
					param.Value = DBNull.Value;
				else
					param.Value = CalculateSha1(password);
				object result = cmd.ExecuteScalar();
				if (result is int)
					return ((int)result == 1);
				else
					return false;
			}
		}

		/// <summary>
		/// Returns true if last password change is out of allowed range specified in tProperty PasswordMaximumAgeDays. Range 0 means infinite - the method returns always false.
		/// </summary>
		public static bool IsPasswordExpired(int personId, SqlConnection con, SqlTransaction trans)
		{
			int? passwordMaximumAgeDays;
			using (SqlCommand cmdPp = new SqlCommand(@"
SELECT ISNULL(iPropertyValue, 0) FROM tProperty WHERE sProperty='PasswordMaximumAgeDays'", con, trans))
			{
				// A missing property row yields null, which is treated like 0, so passwords never
				// expire.
				passwordMaximumAgeDays = cmdPp.ExecuteScalar() as int?;
			}
			if ((passwordMaximumAgeDays ?? 0) <= 0)
				return false;
			// Only the newest history row counts. For example, with maxAge 90 the query returns 1
			// once the current UTC time is past SinceDate plus 90 days. A person with no history
			// row gets null and so is not expired.
			using (SqlCommand cmd = new SqlCommand(
@"select top 1 case when GETUTCDATE() > dateadd(day, @maxAge, SinceDate) then 1 else 0 end expired 
                        from PersonPasswordHistory where PersonId = @personId order by SinceDate desc", con, trans))
			{
				cmd.Parameters.Add("@maxAge", SqlDbType.Int).Value = passwordMaximumAgeDays;
				cmd.Parameters.Add("@personId", SqlDbType.Int).Value = personId;
				passwordMaximumAgeDays = cmd.ExecuteScalar() as int?;
				return (passwordMaximumAgeDays ?? 0) == 1;
			}
		}

		/// <summary>
		/// Encodes text with code page 1250 and hashes it, then turns BitConverter's dash-separated
		/// uppercase hex into 40 characters, the form compared against sPersonPswd.
		/// </summary>
		public static string CalculateSha1(string text)
		{
			byte[] buffer = Encoding.GetEncoding(1250).GetBytes(text);
			SHA1CryptoServiceProvider cryptoTransformSHA1 = new SHA1CryptoServiceProvider();
			string hash = BitConverter.ToString(cryptoTransformSHA1.ComputeHash(buffer)).Replace("-", "");
			return hash;
		}

        /// <summary>
        /// Returns true only when a bind with the person's stored login and the given password
        /// succeeds and the search finds that account; binding failures surface as COMException and
        /// give false. Throws when the person id has no row.
        /// </summary>
        public static bool AuthenticateWithAD(int PersonId, string password, SqlConnection connection, SqlTransaction transaction)
        {
            string ldapPath = "";
            string LoginWithDomain;
            string userName;

            using (SqlCommand command = new SqlCommand("SELECT sPersonAdPath, sPersonLogin, SamAccountName FROM tPerson WHERE iPersonId = @PersonId", connection, transaction))
            {
                command.Parameters.AddWithValue("@PersonId", PersonId);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        ldapPath = (string)reader["sPersonAdPath"];
                        LoginWithDomain = reader["sPersonLogin"] == DBNull.Value ? null : reader["sPersonLogin"].ToString();
                        userName = reader["SamAccountName"] == DBNull.Value ? null : reader["SamAccountName"].ToString();
                    }
                    else
                    {
                        throw new Exception("User " + PersonId + " not found i DB.");
                    }

                }
            }

            string sDomain = "";
            // The domain is the text before the first '/', so "corp.local/Users" gives parts
            // "corp" and "local". A path with no slash, or one that starts with it, leaves the
            // domain empty and the DC suffix is skipped.
            int index = ldapPath.IndexOf('/');
            if (index > 0)
            {
                sDomain = ldapPath.Substring(0, index);
            }
            string[] parts = sDomain.Split('.');

            string LdapServer = "";
            using (SqlCommand command = new SqlCommand("SELECT ISNULL((SELECT TOP 1 sPropertyValue FROM tProperty WHERE sProperty='Authentication.LdapServer'), 'LDAP://')", connection, transaction))
            {
                LdapServer = (string)command.ExecuteScalar();
            }
            StringBuilder ouString = new StringBuilder();
            bool first = true;

            // An empty property value skips the directory check entirely and the method returns
            // false.
            if (!string.IsNullOrEmpty(LdapServer))
            {
                if (sDomain.Length > 0)
                {
                    foreach (string part in parts)
                    {
                        if (!first)
                        {
                            ouString.Append(",DC=");
                        }
                        else
                        {
                            ouString.Append("DC=");
                        }
                        ouString.Append(part);
                        first = false;
                    }
                    if (LdapServer[LdapServer.Length - 1] != '/')
                    {
                        LdapServer += "/";
                    }
                    LdapServer += ouString.ToString();

                }
                try
                {
                    using (DirectoryEntry entry = new DirectoryEntry(LdapServer, LoginWithDomain ?? userName, password))
                    {
                        // Reading NativeObject forces the bind, so wrong credentials throw here
                        // rather than at the search.
                        Object obj = entry.NativeObject;
                        using (DirectorySearcher search = new DirectorySearcher(entry))
                        {
                            // A UPN login is searched as userPrincipalName; otherwise the account
                            // name is searched with any domain prefix before a backslash removed.
                            if (string.IsNullOrEmpty(LoginWithDomain))
                            {
                                search.Filter = "(sAMAccountName=" + StripDomain(userName) + ")";
                            }
                            else
                            {
                                search.Filter = "(userPrincipalName=" + LoginWithDomain + ")";
                            }
                            search.PropertiesToLoad.Add("cn");
                            SearchResult result = search.FindOne();
                            return result != null;
                        }
                    }
                }
                catch (COMException)
                {
                }
            }
            return false;
        }

        protected static string StripDomain(string LoginWDomain)
        {
            if (string.IsNullOrWhiteSpace(LoginWDomain))
                return LoginWDomain;
            int index = LoginWDomain.IndexOf('\\');
            if (index < 0)
                return LoginWDomain;
            return LoginWDomain.Substring(index + 1);
        }
    }
}

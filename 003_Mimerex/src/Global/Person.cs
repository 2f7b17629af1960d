using System;
using System.Data;
using System.DirectoryServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace Mimerex.Global
{
    /// <summary>
    /// A person of tPerson, looked up by login; the constructors with a password also
    /// authenticate it (against the stored password hash, or against the directory at ldapPath).
    /// </summary>
    public class Person
    {
        private const string SelectByLogin =
            "SELECT iPersonId, sPerson, sPersonLogin, sPersonPswd, sPersonAdGuid FROM tPerson " +
            "WHERE LOWER(sPersonLogin) = LOWER(@login) AND bPersonAccountDisabled = 0 AND dPersonRemoved IS NULL";

        protected SqlConnection Connection { get; }
        protected SqlTransaction Transaction { get; }

        /// <summary>
        /// 0 when no person was found.
        /// </summary>
        public int PersonId { get; protected set; }
        public string Login { get; protected set; }
        public string Name { get; protected set; }
        public bool IsAuthenticated { get; protected set; }

        public Person(SqlConnection con)
            : this(con, null, null)
        {
        }

        public Person(SqlConnection con, string login)
            : this(con, null, login)
        {
        }

        /// <summary>
        /// Authenticated when the password matches the stored hash of a person without a
        /// directory account.
        /// </summary>
        public Person(SqlConnection con, SqlTransaction transaction, string login, string password)
            : this(con, transaction, login)
        {
            IsAuthenticated = PersonId != 0 && adGuid == null && storedPasswordHash != null
                && storedPasswordHash == HashPassword(password ?? string.Empty);
        }

        /// <summary>
        /// Authenticated when the directory at ldapPath accepts the login and password.
        /// </summary>
        public Person(SqlConnection con, SqlTransaction transaction, string login, string password, string ldapPath)
            : this(con, transaction, login)
        {
            if (PersonId == 0)
            {
                return;
            }
            try
            {
                using (var entry = new DirectoryEntry(ldapPath, login, password))
                {
                    // Reading NativeObject binds to the directory with the credentials.
                    object bound = entry.NativeObject;
                    IsAuthenticated = bound != null;
                }
            }
            catch (Exception)
            {
                IsAuthenticated = false;
            }
        }

        private string storedPasswordHash;
        private object adGuid;

        private Person(SqlConnection con, SqlTransaction transaction, string login)
        {
            Connection = con;
            Transaction = transaction;
            Login = login;
            if (string.IsNullOrEmpty(login))
            {
                return;
            }

            using (var cmd = new SqlCommand(SelectByLogin, con, transaction))
            {
                cmd.Parameters.Add("@login", SqlDbType.NVarChar, 255).Value = login;
                using (var dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        PersonId = (int)dr["iPersonId"];
                        Name = dr["sPerson"] as string;
                        Login = dr["sPersonLogin"] as string;
                        storedPasswordHash = dr["sPersonPswd"] as string;
                        adGuid = dr["sPersonAdGuid"] == DBNull.Value ? null : dr["sPersonAdGuid"];
                    }
                }
            }
        }

        /// <summary>
        /// The stored form of a password: SHA-1 of its Windows-1250 bytes, as upper-case hex.
        /// </summary>
        private static string HashPassword(string password)
        {
            using (var sha1 = SHA1.Create())
            {
                return BitConverter.ToString(sha1.ComputeHash(Encoding.GetEncoding(1250).GetBytes(password))).Replace("-", "");
            }
        }
    }
}

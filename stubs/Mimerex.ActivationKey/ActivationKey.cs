// Stand-in for the maker's licence component (Mimerex.ActivationKey), which is not available. It loads
// the stored key row (tDb.sDbActivation) but validates no module: every CheckModuleValidity refuses,
// no module is reported, and a key given as text is refused, so the installation reports
// "not activated". It holds no key and has no setting that passes the check.
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Mimerex.ActivationKey.Modules;

namespace Mimerex.ActivationKey
{
    public class ActivationKey
    {
        /// <summary>
        /// The key text as stored in the database (null until loaded).
        /// </summary>
        public string Content { get; private set; }

        /// <summary>
        /// Known only from a validated key; always null here.
        /// </summary>
        public DateTime? KeyCreated { get; private set; }

        /// <summary>
        /// Known only from a validated key; always null here.
        /// </summary>
        public string Organization { get; private set; }

        /// <summary>
        /// A key given as text cannot be validated: ActivationKeyException.
        /// </summary>
        public void LoadKey(string key)
        {
            throw new ActivationKeyException("The activation key cannot be validated; the installation is not activated.");
        }

        public void LoadKey(SqlConnection connection)
        {
            LoadKey(connection, null);
        }

        /// <summary>
        /// Reads the stored key row; its modules are not validated.
        /// </summary>
        public void LoadKey(SqlConnection connection, SqlTransaction transaction)
        {
            using (var command = new SqlCommand("SELECT TOP 1 sDbActivation FROM tDb", connection, transaction))
            {
                Content = command.ExecuteScalar() as string;
            }
        }

        /// <summary>
        /// Whether a validated key is loaded: never.
        /// </summary>
        public bool isKeyLoaded()
        {
            return false;
        }

        public bool isSaasKey()
        {
            return false;
        }

        /// <summary>
        /// Refuses every module: the installation is not activated.
        /// </summary>
        public bool CheckModuleValidity(int moduleNo)
        {
            return false;
        }

        /// <summary>
        /// The module of a validated key; null, as no module is validated.
        /// </summary>
        public LicenseModule GetModule(int moduleNo)
        {
            return null;
        }

        /// <summary>
        /// The modules of a validated key; empty, as no module is validated.
        /// </summary>
        public List<LicenseModule> GetAllActivatedModules()
        {
            return new List<LicenseModule>();
        }
    }
}

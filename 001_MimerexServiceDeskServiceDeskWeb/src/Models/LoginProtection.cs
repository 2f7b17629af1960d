/*
 * Decides whether the login page shows a CAPTCHA, checks CAPTCHA answers with Google reCAPTCHA,
 * and slows logins by the delay that the spWebAppLoginDelay stored procedure returns. Each call
 * passes a loginTry code: -1 only reads the current delay, 0 records a failed login, 1 a
 * successful one, and -2 a failed CAPTCHA. Instance properties cache their first answer in
 * nullable fields, so one object reads its delay from the database at most once. Validate
 * deserializes the service reply into this same class through Success and ErrorCodes.
 */
using System;
using Mimerex.API.Common;
using System.Collections.Generic;
using System.Net;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Newtonsoft.Json;
using System.Threading;
using System.Linq;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class LoginProtection
    {
        const int MsInSec = 1000;

        private bool? _useCAPTCHA;
        private bool? _useLoginProtection;
        private int? _loginProtectionDelay;

        static bool GetUseCAPTCHA =>
            DbProperty.CAPTCHAPrivateKey.Length > 0 && DbProperty.CAPTCHAPublicKey.Length > 0;

        #region Static
        public static int GetLoginProtectionDelay(bool addNewTry, bool loginSuccess = false)
        {
            // Maps the flags to the procedure's codes: (false, any) gives -1, (true, false) gives
            // 0 and (true, true) gives 1.
            int loginTry = -1;
            if (addNewTry)
            {
                if (loginSuccess)
                {
                    loginTry = 1;
                }
                else
                {
                    loginTry = 0;
                }
            }

            return GetLoginProtectionDelay(loginTry);
        }

        private static int GetLoginProtectionDelay(int loginTry)
        {
            try
            {
                using (var scopeInfo = ConnectionScope.Get())
                {
                    return scopeInfo.Connection.Query<int>("spWebAppLoginDelay", new { loginTry = loginTry },
                        scopeInfo.Transaction, true,
                        commandType: System.Data.CommandType.StoredProcedure).FirstOrDefault();
                }
            }
            catch (Exception)
            {
                // Any database error yields 0. UseCAPTCHA treats 0 as no CAPTCHA and ProcessDelay
                // as no wait. An empty result also gives 0 through FirstOrDefault.
                return 0;
            }
        }
        #endregion

        public bool UseCAPTCHA
        {
            get
            {
                // Any delay of 0 or more turns the CAPTCHA off, including the 0 returned when
                // protection is disabled or the query fails. Only a negative delay reaches the key
                // check.
                if (LoginProtectionDelay > -1)
                {
                    return false;
                }

                _useCAPTCHA ??= GetUseCAPTCHA;
                return _useCAPTCHA.Value;
            }
        }
        public int LoginProtectionDelay
        {
            get 
            {
                if (!UseLoginProtection)
                {
                    return 0;
                }

                _loginProtectionDelay ??= GetLoginProtectionDelay(false, false);
                return _loginProtectionDelay.Value;
            }
        }
        public bool UseLoginProtection
        {
            get
            {
                _useLoginProtection ??= GetUseLoginProtection;
                return _useLoginProtection.Value;
            }
        }
        static bool GetUseLoginProtection =>
            !DbProperty.LoginProtectionOff;

        [JsonProperty("success")]
        public string Success { get; set; }
        [JsonProperty("error-codes")]
        public List<string> ErrorCodes { get; set; }                   

        public string PrivateKey { get; private set; }
        public string PublicKey { get; private set; }

        public LoginProtection(string privateKey) =>
            PrivateKey = privateKey;

        public bool Validate(string response)
        {
            // An empty private key means no CAPTCHA is configured, so every response passes.
            if (PrivateKey.Length == 0)
            {
                return true;
            }

            const string Url = "https://www.google.com/recaptcha/api/siteverify?secret={0}&response={1}";

            var client = new WebClient();
            var result = client.DownloadString(string.Format(Url,
                Uri.EscapeDataString(PrivateKey), Uri.EscapeDataString(response ?? string.Empty)));
            var rcResponse = JsonConvert.DeserializeObject<LoginProtection>(result);
            // A null reply, or any Success other than the exact string "true", fails and records a
            // -2 try.
            if (rcResponse?.Success != "true")
            {
                GetLoginProtectionDelay(-2);
                return false;
            }

            return true;
        }

        public void ProcessDelay(bool loginSuccess)
        {
            var result = GetLoginProtectionDelay(true, loginSuccess);
            if (result > 0)
            {
                // Converts seconds to milliseconds: a result of 3 blocks this thread for 3000 ms.
                Thread.Sleep(result * MsInSec);
            }
        }
    }
}

/*
 * Builds and reads the forms-authentication cookie whose encrypted ticket carries the person id,
 * authentication method and session id as JSON. One constructor takes those values so MakeCookie
 * can issue a cookie. The other decrypts an incoming cookie and rejects tickets that fail to
 * decrypt or carry another version. The virtual factory and JSON hooks let a subclass change the
 * payload, as long as writing and parsing stay matched.
 */
using Mimerex.API.Common;
using Newtonsoft.Json;
using System;
using System.Web;
using System.Web.Security;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Logon
{
	public class LogonCookie
	{
		/// <summary>
		/// Stamped on every issued ticket and required when reading, so changing it makes every
		/// earlier cookie fail with ArgumentException.
		/// </summary>
		private const Int32 TICKET_VERSION = 2;

        protected readonly UserData userData;

        public Int32 personId { get => userData.personId; }
        public String authenticationMethod { get => userData.authenticationMethod; }
        public Guid sessionId { get => userData.sessionId; }

        public LogonCookie(Int32 personId, String authenticationMethod, Guid sessionId)
		{
            userData = UserDataFactory(personId, authenticationMethod, sessionId);
		}

        public LogonCookie(HttpCookie logonCookie)
		{
			FormsAuthenticationTicket ticket = FormsAuthentication.Decrypt(logonCookie.Value);

			if ((ticket == null) || (ticket.Version != TICKET_VERSION))
			{
				throw new ArgumentException("Authentication ticket could not be decrypted.");
			}

            userData = ParseUserDataJson(ticket.UserData);
		}

		public HttpCookie MakeCookie(Boolean infiniteLogin)
		{
			DateTime issueDate;
            var person = Mimerex.API.Common.Person.GetById(userData.personId);

            Int32 autoLogoutMinutes = DbProperty.AutoLogoutMinutes;
			// Despite its name, issueDate is the ticket expiry. A persistent login gets one month;
			// otherwise the auto-logout setting is used if it lies in 1..5256000 minutes, else
			// four hours. For example, 30 gives now plus 30 minutes, and 0 gives now plus 4 hours.
			if ((autoLogoutMinutes > 0) && (autoLogoutMinutes < 5256000 + 1))
			{
				issueDate = (infiniteLogin) ? DateTime.Now.AddMonths(1) : DateTime.Now.AddMinutes(autoLogoutMinutes);
			}
			else
			{
				issueDate = (infiniteLogin) ? DateTime.Now.AddMonths(1) : DateTime.Now.AddHours(4);
			}

			// The ticket name is the person's login, falling back to SamAccountName when the login
			// is empty.
			FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(
				TICKET_VERSION, 
                (String.IsNullOrEmpty(person.sPersonLogin) ? person.SamAccountName : person.sPersonLogin), 
				DateTime.Now, 
				issueDate, 
				infiniteLogin, 
                MakeUserDataJson(userData));

			String ticketString = FormsAuthentication.Encrypt(ticket);

            HttpCookie cookie = new HttpCookie(FormsAuthentication.FormsCookieName, ticketString);
            cookie.HttpOnly = true;

            // Only persistent logins get Expires; without it the browser keeps the cookie for the
            // session only.
            if (infiniteLogin)
			{
				cookie.Expires = issueDate;
			}
			
			if (HttpContext.Current.Request.IsSecureConnection)
			{
				cookie.Secure = true;
			}

			if(!String.IsNullOrEmpty(FormsAuthentication.CookieDomain))
			{			
				cookie.Domain = FormsAuthentication.CookieDomain;
			}

            return cookie;
		}

        /// <summary>
        /// Virtual so a subclass can return a derived UserData; ParseUserDataJson must then read
        /// the same shape back.
        /// </summary>
        protected virtual UserData UserDataFactory(Int32 personId, String authenticationMethod, Guid sessionId)
        {
            return new UserData{
                personId = personId, 
                authenticationMethod = authenticationMethod, 
                sessionId = sessionId
            };
        }

        protected virtual String MakeUserDataJson(UserData data)
        {
            return JsonConvert.SerializeObject(data);
        }

        protected virtual UserData ParseUserDataJson(String UserDataJson)
        {
            return JsonConvert.DeserializeObject<UserData>(UserDataJson);
        }

        protected class UserData
        {
            public Int32 personId { get; set; }
            public String authenticationMethod { get; set; }
            public Guid sessionId { get; set; }
        }
    }
}

using Mimerex.API.Common;
using Mimerex.API.Common.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ImportCSV;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using static Mimerex.API.Common.DbProperty;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class Person : IIdentity
    {
        /// <summary>
        /// Holds the scheme names that `AuthenticationType` is compared with; `Integrated` uses
        /// "Negotiate", the scheme name Windows authentication reports.
        /// </summary>
        public class AuthenticationTypes
        {
            public static string Forms = "Forms";
            public static string Integrated = "Negotiate";
            public static string NTLM = "NTLM";
            public static string Shibboleth = "Shibboleth";
        }

        private string _name;
        private string _authenticationType;
        private string _domain;
        private bool _authenticated;
        /// <summary>
        /// GUID read from the forms ticket's `UserData`; it stays `Guid.Empty` when there is no
        /// cookie or it cannot be decrypted, and it is the key looked up in `WebAppActiveSession`.
        /// </summary>
        private Guid _ticketGuid;
        /// <summary>
        /// Null until `LoadPersonDetails` runs; `Details` hides this by returning an empty
        /// `tPerson`.
        /// </summary>
        private tPerson _personDetails;
        /// <summary>
        /// The value -1 makes the first `IsComputerSwManager` call query the database for any real
        /// computer id.
        /// </summary>
        private int _cacheComputerID = -1;
        private bool _cacheIsComputerSwManager;
        /// <summary>
        /// Set to true only when an integrated login matched a node but no portal person; person
        /// details are then never loaded.
        /// </summary>
        private bool _onlyTreeUser;
        private int _userNodeId;
        private string _userNodeName;
        /// <summary>
        /// Zero means no id has been generated yet; see `JSLocalizationCacheId`.
        /// </summary>
        private int _jsLocalizationCacheId;
        /// <summary>
        /// Per-user store of CSV imports in progress, keyed by GUID; it lives as long as this
        /// identity stays in the session.
        /// </summary>
        public IDictionary<Guid, ImportCSVModel> CSVImports = new Dictionary<Guid, ImportCSVModel>();
        public static string IdentitySessionKey = "PersonIdentity";

        /// <summary>
        /// Starts as an unauthenticated Forms identity with no ticket; `Authenticate` must run
        /// before the identity counts as signed in.
        /// </summary>
        public Person(string username, string domain)
        {
            _name = username;
            _domain = domain;
            _ticketGuid = Guid.Empty;
            _authenticated = false;
            _authenticationType = AuthenticationTypes.Forms;
            _onlyTreeUser = false;
        }

        public Person(string username)
        {
            var pars = username.Split('\\');
            if (pars.Length == 2)
            {
                _domain = pars[0];
                _name = pars[1];
            }
            else
            {
                _name = username;
            }
        }

        public Person(HttpContext httpContext)
        {
            _name = httpContext.User.Identity.Name.Substring(httpContext.User.Identity.Name.IndexOf("\\") + 1); //domain has to be removed for profile identification
            var totalDomainLenght = httpContext.User.Identity.Name.IndexOf("\\");
            if (totalDomainLenght >= 0) //domain need to be part of authentication
                _domain = httpContext.User.Identity.Name.Substring(0, totalDomainLenght);
            else
                _domain = string.Empty;
            var authCookieValue = httpContext.Request.Cookies[FormsAuthentication.FormsCookieName];
            if (authCookieValue != null)
            {
                try
                {
                    // `TryParse` leaves `_ticketGuid` as `Guid.Empty` when `UserData` is not a
                    // GUID, and a decrypt exception is swallowed below with the same result.
                    Guid.TryParse(FormsAuthentication.Decrypt(authCookieValue.Value).UserData, out _ticketGuid);
                }
                catch
                {
                    // Could not decrypt, invalid cookie sent, keep value 'Guid.Empty'
                }
            }
            // Building from a context never marks the identity authenticated; the caller still has
            // to call `Authenticate` and, if needed, `SetType`.
            _authenticated = false;
            _authenticationType = AuthenticationTypes.Forms;
        }

        /// <summary>Copies authentication type of existing <see cref="IIdentity"/></summary>
        /// <param name="original">Original identity</param>
        public void SetType(IIdentity original)
        {
            // Adopting "Negotiate" or "NTLM" here changes how `Authenticate` handles unknown users
            // and makes `CheckActiveSession` and `RemoveSession` skip the database.
            _authenticationType = original.AuthenticationType;
        }

        /// <summary>
        /// Sets identity to current session.
        /// </summary>
        public void SetSession()
        {
            HttpContext.Current.Session[IdentitySessionKey] = this;
        }

        public void ClearSession()
        {
            // With no cookie domain configured, only the session entry is dropped. Otherwise a
            // same-named cookie dated one month in the past is sent for that domain so the browser
            // deletes it, and the session entry is left in place.
            if (string.IsNullOrEmpty(FormsAuthentication.CookieDomain))
            {
                HttpContext.Current.Session[IdentitySessionKey] = null;
            }
            else
            {
                var cookie = new HttpCookie(FormsAuthentication.FormsCookieName);
                cookie.Expires = DateTime.Now.AddMonths(-1);
                cookie.Domain = FormsAuthentication.CookieDomain;
                HttpContext.Current.Response.Cookies.Add(cookie);
            }
        }

        /// <summary>
        /// Gets detailed user info.
        /// </summary>
        public tPerson Details
        {
            get
            {
                // Callers always get a non-null object, so unloaded users read default field
                // values such as `iPersonId` 0.
                if (_personDetails == null)
                    return new tPerson();
                return _personDetails;
            }
        }

        /// <summary>
        /// Refreshes person details from from server.
        /// </summary>
        public void RefreshPersonDetails()
        {
            // Reads `_personDetails` directly rather than through `Details`, so details must
            // already have been loaded by a successful `Authenticate`.
            LoadPersonDetails(_personDetails.iPersonId);
        }

        public string Domain => _domain;

        public int JSLocalizationCacheId
        {
            get
            {
                // `Random.Next` is non-negative, so a rare 0 just triggers a new draw on the next
                // read; once set, the value stays stable until invalidated.
                if (_jsLocalizationCacheId <= 0) _jsLocalizationCacheId = new Random().Next();

                return _jsLocalizationCacheId;
            }
        }

        public void InvalidateJSLocalizationCache()
        {
            // Resetting to 0 makes the next `JSLocalizationCacheId` read produce a fresh random
            // value.
            _jsLocalizationCacheId = 0;
        }

        #region IIdentity

        public string AuthenticationType => _authenticationType;

        public bool IsAuthenticated => _authenticated;

        public string Name => _name;

        public string UserNodeName => _userNodeName;

        public int UserNodeId => _userNodeId;

        public bool IsOnlyTreeUser => _onlyTreeUser;

        #endregion IIdentity

        #region Authenticate

        /// <summary>
        /// Tries to authenticate user with provided password or validates current login.
        /// </summary>
        /// <param name="isAuthenticated">If true, authentication will not be done, just user loading.</param>
        /// <returns>Returns true if user was authenticated</returns>
        public bool Authenticate(bool isAuthenticated)
        {
            // Passes a null password, which is only meaningful when `isAuthenticated` is true;
            // otherwise the null is what gets checked.
            return Authenticate(isAuthenticated, null);
        }

        /// <summary>
        /// Tries to authenticate user with provided password
        /// </summary>
        /// <param name="password">Password to user</param>
        /// <returns>Returns true if user was authenticated</returns>
        public bool Authenticate(string password)
        {
            // Always performs the password check, because `isAuthenticated` is false.
            return Authenticate(false, password);
        }

        /// <summary>
        /// Tries to authenticate user with provided password or validates current login.
        /// </summary> 
        /// <param name="isAuthenticated">If true, authentication will not be done, just user loading.</param>
        /// <param name="password">Password to user</param>
        /// <returns>Returns true if user was authenticated</returns>
        public bool Authenticate(bool isAuthenticated, string password, bool logEnabled = true)
        {
            int id = 0;
            bool isAd;

            using (var scope = ConnectionScope.Get())
            {
                // Tries the domain-qualified login first, then the bare name; a result of 0 means
                // no portal person matched, and `isAd` tells which password check applies.
                id = PortalLibs.WebPerson.AuthorizeUser(scope.LegacyConnection, scope.LegacyTransaction,
                    UsernameWithDomain(_name, _domain), out isAd);
                if (id == 0) id = PortalLibs.WebPerson.AuthorizeUser(scope.LegacyConnection, scope.LegacyTransaction, _name, out isAd);

                // For integrated schemes an unknown portal user may still log in as a node-only
                // ("tree") user found by login. Every other scheme fails here. An integrated user
                // with no matching node falls through to the next check and fails there.
                if (id == 0)
                {
                    if (AuthenticationType == AuthenticationTypes.Integrated || AuthenticationType == AuthenticationTypes.NTLM)
                    {
                        NodePersonObject node = GetNodePersonFromLogin(UsernameWithDomain(_name, _domain));
                        if (node != null)
                        {
                            _userNodeName = node.NodeUser;
                            _userNodeId = node.NodeId;
                            _onlyTreeUser = true;
                            _authenticated = true;
                            if (logEnabled)
                            {
                                LogSuccessfulLogin();
                            }
                            // Returns before `LoadPersonDetails`, so a tree-only user has empty
                            // `Details` and `iPersonId` 0.
                            return true;
                        }
                    }
                    else
                    {
                        if (logEnabled)
                        {
                            LogUnsuccessfulLogin();
                        }
                        return false;
                    }
                }

                if (id == 0)
                {
                    if (logEnabled)
                    {
                        LogUnsuccessfulLogin();
                    }
                    return false;
                }

                // The password is only checked for a fresh login; with `isAuthenticated` true the
                // lookup above alone decides success.
                if (!isAuthenticated)
                {
                    if (isAd)
                    {
                        if (!PortalLibs.WebPerson.AuthenticateWithAD(id, password, scope.LegacyConnection, scope.LegacyTransaction))
                        {
                            if (logEnabled)
                            {
                                LogUnsuccessfulLogin();
                            }
                            return false;
                        }
                    }
                    else
                    {
                        if (!PortalLibs.WebPerson.CheckPassword(id, password, scope.LegacyConnection, scope.LegacyTransaction))
                        {
                            if (logEnabled)
                            {
                                LogUnsuccessfulLogin();
                            }
                            return false;
                        }
                    }
                }
            }

            // Runs after the connection scope is disposed; `GetNodePerson` below needs these
            // details to be loaded first.
            LoadPersonDetails(id);

            // Falls back to 0 when no node matches; `HaveNodeReadRight` and `IsComputerSwManager`
            // treat 0 as "no user node".
            _userNodeId = GetNodePerson(Details)?.NodeId ?? 0;
            _onlyTreeUser = false;
            _authenticated = true;

            if (logEnabled)
            {
                LogSuccessfulLogin();
            }
            return true;
        }

        internal bool CheckActiveSession()
        {
            // Integrated, NTLM and Shibboleth logins have no stored ticket row, so they always
            // pass.
            if (AuthenticationType == AuthenticationTypes.Integrated ||
                AuthenticationType == AuthenticationTypes.NTLM ||
                AuthenticationType == AuthenticationTypes.Shibboleth)
            {
                return true;
            }

            using(var scope = ConnectionScope.Get())
            {
                // Only unexpired rows count; expiry is compared in UTC, matching the UTC value
                // `SaveNewSession` stores.
                var sql = "SELECT * FROM WebAppActiveSession WHERE TicketGUID = @ticketGuid AND ExpireDate > GETUTCDATE()";
                var s = scope.Connection.Query<WebAppActiveSession>(sql, new { ticketGuid = _ticketGuid }, scope.Transaction).FirstOrDefault();
                // A missing row covers an expired ticket, a deleted ticket and the `Guid.Empty`
                // case from a bad cookie.
                if (s==null)
                {
                    return false;
                }
                else if(s.ClientAddress != null && !HttpContext.Current.Request.UserHostAddress.Equals(s.ClientAddress, StringComparison.Ordinal))
                {
                    //ticket not for current IP, remove it
                    this.RemoveSession();
                    // An IP mismatch also deletes the ticket row and logs a logout via
                    // `RemoveSession`, so the same ticket cannot be reused.
                    return false;
                }

                // The ticket must belong to this person; a tree-only user has `iPersonId` 0 and so
                // never matches a stored row.
                return s.PersonId == Details.iPersonId;
            }
        }

        /// <summary>
        /// Compares the current request against this identity: optionally the client IP, then the
        /// user name.
        /// </summary>
        public bool CheckContext(HttpContext currentContext)
        {  
            //check ip if needed
            if (DbProperty.WaSessionBoundToIp)
            {
                var ip = currentContext.Request.UserHostAddress;

                // The first request after IP binding is turned on records its address in the
                // session; later requests must match it exactly (ordinal comparison).
                var ipFromSession = currentContext.Session["HostAddr"] as string;
                if (ipFromSession == null)
                {
                    ipFromSession = ip;
                    currentContext.Session["HostAddr"] = ip;
                }


                if (!ip.Equals(ipFromSession, StringComparison.Ordinal))
                    return false;
            }

            var name = currentContext.User.Identity.Name;

            return Name == name.Substring(name.IndexOf("\\") + 1);
        }

        /// <summary>
        /// Call after `Authenticate` so `Details.iPersonId` is set; `guid` should be the value put
        /// in the forms ticket's `UserData`, or `CheckActiveSession` will not find the row.
        /// </summary>
        public void SaveNewSession(DateTime expires, Guid guid)
        {
            using (var scope = ConnectionScope.Get())
            {
                var sql = "INSERT INTO WebAppActiveSession (PersonId, ExpireDate, TicketGUID, ClientAddress) VALUES (@personId, @expireDate, @ticketGuid, @clientAddress)";
                string ip = null;
                // `ClientAddress` is only stored when IP binding is on; a null value makes
                // `CheckActiveSession` skip the IP comparison.
                if (DbProperty.WaSessionBoundToIp)
                {
                    ip = HttpContext.Current.Request.UserHostAddress;
                }
                // `expires` is converted to UTC so it compares correctly with `GETUTCDATE()` in
                // the other queries.
                scope.Connection.Execute(sql, new { personId = Details.iPersonId, expireDate = expires.ToUniversalTime(), ticketGuid = guid, clientAddress = ip }, scope.Transaction);
            }
        }

        public void RemoveSession()
        {
            // Integrated logins have no ticket row and are not logged out here; other schemes,
            // Shibboleth included, continue.
            if ((AuthenticationType == AuthenticationTypes.Integrated) || (AuthenticationType == AuthenticationTypes.NTLM))
                return;

            // The logout is audited even when no forms cookie is present and nothing is deleted.
            LogLogout();

            var cookie = HttpContext.Current.Request.Cookies[FormsAuthentication.FormsCookieName];
            if (cookie != null)
            {
                using (var scope = ConnectionScope.Get())
                {
                    // Besides this user's ticket, the same statement purges every expired row of
                    // any user.
                    var sql = "DELETE FROM WebAppActiveSession WHERE TicketGUID = @ticketGuid OR ExpireDate < GETUTCDATE()";
                    var ticket = FormsAuthentication.Decrypt(cookie.Value);
                    // `new Guid` throws when `UserData` is not in GUID format, and `Decrypt`
                    // throws on a tampered cookie; neither is caught here.
                    scope.Connection.Execute(sql, new { ticketGuid = new Guid(ticket.UserData) }, scope.Transaction);
                }
            }
        }

        #endregion

        private void LoadPersonDetails(int personId)
        {
            _personDetails = tPerson.Get(personId);
        }

        #region GetNodePerson methods

        /// <summary>
        /// Tries each identifier in a fixed order and returns the first node found: AD GUID,
        /// personal number (kind code 74), login, SAM account name, then email (kind code 46). Null
        /// fields are skipped, and null is returned when nothing matches.
        /// </summary>
        public static NodePersonObject GetNodePerson(tPerson details)
        {
            NodePersonObject node;

            if (details.sPersonAdGuid != null)
            {
                // Passes the person id, not the GUID; the query joins `tPerson` to `tblNode` on
                // the GUID itself.
                node = GetNodePersonFromADGuid(details.iPersonId);
                if (node != null)
                {
                    return node;
                }
            }

            if (details.sPersonPersonalNumber != null)
            {
                node = FindNodeUserByProperty(details.sPersonPersonalNumber, 74);
                if (node != null)
                {
                    return node;
                }
            }

            if (details.sPersonLogin != null)
            {
                node = GetNodePersonFromLogin(details.sPersonLogin);
                if (node != null)
                {
                    return node;
                }
            }

            if (details.SamAccountName != null)
            {
                node = GetNodePersonFromLogin(details.SamAccountName);
                if (node != null)
                {
                    return node;
                }
            }

            if (details.sPersonEmail != null)
            {
                node = FindNodeUserByProperty(details.sPersonEmail, 46);
                if (node != null)
                {
                    return node;
                }
            }

            return null;
        }

        public static NodePersonObject GetNodePersonFromADGuid(int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Matches the node's LDAP GUID to the person's AD GUID case-insensitively.
                // `NodeUser` comes from a top-level property with kind code 5; because that join
                // is a LEFT JOIN, `NodeUser` can be null while `NodeId` is set.
                var query = @"
                        SELECT TOP 1 N.intNodeId as NodeId, usrName.txtValue as NodeUser
	                    FROM tblNode AS N 
		                    JOIN tPerson AS P ON LOWER(P.sPersonAdGuid) = LOWER(N.txtLDAPGUID)
							LEFT JOIN (
                                SELECT
                                    p.lintNodeId,
                                    p.txtValue
                                FROM tblProperty p
                                JOIN tblKind k on k.intKindId=p.lintKindId and k.intKindCode=@code
                                WHERE p.ParentNodeId is null
                            ) usrName on usrName.lintNodeId=N.intNodeId

						WHERE P.iPersonId = @id;";

                return scope.Connection.QueryFirstOrDefault<NodePersonObject>(query, new { id = personId, code = 5 }, scope.Transaction);
            }
        }

        /// <summary>
        /// Najde objekt typu osoba na zaklade hodnoty a typu property
        /// </summary>
        public static NodePersonObject FindNodeUserByProperty(string value, int kindCode)
        {
            // Empty or null values return null without querying.
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            using (var scope = ConnectionScope.Get())
            {
                // Finds a top-level property of the given kind whose value equals `@value`
                // case-insensitively, and returns its node with the same kind-5 user name lookup
                // as the AD GUID query.
                var query = @"
                        SELECT TOP 1
                            p.lintNodeId AS NodeId ,
                            usrName.txtValue AS NodeUser
                        FROM tblProperty p
                            JOIN tblKind k ON k.intKindId=p.lintKindId AND k.intKindCode=@code 
                            LEFT JOIN (
                                SELECT
                                    p.lintNodeId,
                                    p.txtValue
                                FROM tblProperty p
                                JOIN tblKind k ON k.intKindId=p.lintKindId AND k.intKindCode=5  
                                WHERE p.ParentNodeId is null
                            ) usrName ON usrName.lintNodeId=p.lintNodeId
                        WHERE p.ParentNodeId is null 
                        AND lower(p.txtValue)=lower(@value)";

                return scope.Connection.QueryFirstOrDefault<NodePersonObject>(query, new { code = kindCode, value = value }, scope.Transaction);
            }
        }


        public static NodePersonObject GetNodePersonFromLogin(string username)
        {
            if (string.IsNullOrEmpty(username))
                return null;

            using (var scope = ConnectionScope.Get())
            {
                // The login is lower-cased before it reaches the stored procedure; empty input
                // never gets this far.
                return scope.Connection.QueryFirstOrDefault<NodePersonObject>("Internal.spNodePersonFromLogin", new { login = username?.ToLower() }, scope.Transaction, commandType: System.Data.CommandType.StoredProcedure);
            }
        }
        #endregion

        /// <summary>
        /// Returns 0 for a non-positive id or when `vAssetUserPerson` has no row, since
        /// `QueryFirstOrDefault&lt;int&gt;` yields 0 then.
        /// </summary>
        public static int GetUserNodeId(int personId)
        {
            var nodeId = 0;

            if (personId <= 0)
                return nodeId;

            using (var scope = ConnectionScope.Get())
            {
                var query = @"select NodeId from vAssetUserPerson where PersonId = @personId";
                nodeId = scope.Connection.QueryFirstOrDefault<int>(query, new { personId }, scope.Transaction);
                return nodeId;
            }
        }

        public bool HaveNodeReadRight(int nodeId)
        {
            // Explicit read rights on the person win immediately; the asset-responsibility rules
            // below are only a fallback.
            if (Details.HaveNodeRights(nodeId, tPerson.NodeRights.Read))
                return true;

            // Without a user node none of the responsibility rules can apply.
            if (UserNodeId <= 0) return false;

            using (var scope = ConnectionScope.Get())
            {
                // Checks three cases in order and returns 1 for the first match, else 0. First,
                // the node is under the user's node and no other node is set on it through kind
                // 145, or an inherited kind-145 value points at the user's node. Second, its
                // kind-145 value is an asset user whose manager is `@personId`. Third, it sits
                // under such a managed asset user's node.
                var query = @"
    --majetek je sveren prihlasenemu uzivateli (jeho podrazene objekty), a nezodpovida za nej nekdo jiny NEBO za nej zodpovida prihlaseny uzivatel
	if exists (
		select TOP 1 1 
		FROM tblNodeParent NP
			WHERE NP.lintNodeId = @nodeId 
				AND ((NP.lintParentNodeId = @userNodeId AND NP.lintNodeId NOT IN (SELECT lintNodeId FROM vPropertyKind WHERE intKindCode = 145 AND NodeIdValue IS NOT NULL AND NodeIdValue <> @nodeId))
				OR NP.lintNodeId IN (SELECT lintNodeId FROM vPropertyKindInherited WHERE intKindCode = 145 AND NodeIdValue = @userNodeId))
		)
		select 1 IsUserResponsibleForAsset

	--za majetek zodopovida uzivatel, jehoz nadrizeny je prihlaseny uzivatel na WA
    else if exists (
			select TOP 1 1    
			from tblProperty p
    			join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=145
    			join vAssetUserPerson aup on aup.NodeId=p.NodeIdValue
    			join PersonManager pm on pm.EmployeePersonId = aup.PersonId and pm.ManagerPersonId = @personId      
			where p.lintNodeId=@nodeId  
		)
		select 1 IsUserManagerOfUserResponsibleForAsset
	
    --svereny majetek (podrazene objekty) uzivatele, jehoz je prihlaseny uzivatel nadrizeny
	else if exists (
		select TOP 1 1 
		from tblNodeParent NP
			join vAssetUserPerson AU on NP.lintParentNodeId = AU.NodeId
			join PersonManager PM on AU.PersonId = PM.EmployeePersonId and PM.ManagerPersonId = @personId
		where NP.lintNodeId = @nodeId
		)
		select 1 IsUserManagerOfUsersAsset
	else
		select 0 NoRightToRead";
                // `personId` is taken from `PersonPrincipal.CurrentPersonId`, not from this
                // instance's `Details`.
                return scope.Connection.QueryFirstOrDefault<int>(query, new { nodeId = nodeId, userNodeId = UserNodeId, personId = PersonPrincipal.CurrentPersonId }, scope.Transaction) != 0;
            }
        }

        private static string UsernameWithDomain(string username, string domain)
        {
            if (username.IndexOf('\\') != -1 || string.IsNullOrEmpty(domain))
            {
                return username;
            }

            return domain + "\\" + username;
        }

        public static bool IntegratedIpRangeContains(string clientIp)
        {
            // Any parse failure, including null or IPv6 input, makes the client count as outside
            // every range.
            long ipFromStr = 0;
            try
            {
                ipFromStr = IPStringToLong(clientIp);
            }
            catch (Exception)
            {
                return false;
            }

            using (var scope = ConnectionScope.Get())
            {
                // `BETWEEN` is inclusive, so a range's `FromIP` and `ToIP` are both inside it; the
                // bounds must be stored in the numeric form `IPStringToLong` produces.
                var query = "select 1 from IntegratedAuthIpRange where @Ip between FromIP and ToIP";

                var found = scope.Connection.Query(query, new { Ip = ipFromStr }, scope.Transaction).FirstOrDefault() != null;
                return found;
            }
        }

        public static long IPStringToLong(string ipAddress)
        {
            var ip = IPAddress.Parse(ipAddress);
            byte[] bytes = ip.MapToIPv4().GetAddressBytes();
            if (bytes.Length != 4)
                throw new FormatException("IP Address must be an IPv4 address");
            return (long)bytes[0] * 256 * 256 * 256 + (long)bytes[1] * 256 * 256 + (long)bytes[2] * 256 + (long)bytes[3];
        }

        public bool IsComputerSwManager(int computerId)
        {
            // A single-entry cache: only the last queried computer is remembered, and a different
            // id replaces it.
            if (computerId == this._cacheComputerID) return _cacheIsComputerSwManager; //cache
            using (var scope = ConnectionScope.Get())
            {
                var query = @"select 1
from dbo.ftComputerSwManager(@ComputerId)
where 
    SwManagerNodeId=@UserNodeId
    or SwManagerPersonId=@PersonId";
                // The user counts as SW manager when the function lists either their node or their
                // person id; a user with no node (id 0) and an unloaded person (id 0) only match
                // rows carrying 0.
                var isComputerSwManager = scope.Connection.Query(query, new { ComputerId = computerId, UserNodeId = UserNodeId, PersonId = Details.iPersonId }, scope.Transaction).FirstOrDefault() != null;
                _cacheIsComputerSwManager = isComputerSwManager;
                _cacheComputerID = computerId;
                return isComputerSwManager;
            }
        }

        private SortedDictionary<string, string> PrepareLogProperties()
        {
            // Integrated schemes are recorded under one label, "Integrated"; other schemes are
            // logged by their own name.
            return new SortedDictionary<string, string>()
                {
                    {
                        "Authentication method",
                        (AuthenticationType == "NTLM" || AuthenticationType == "Negotiate") ? "Integrated" : AuthenticationType
                    }
                };
        }

        internal void LogSuccessfulLogin()
        {
            var model = AuditLog.CreateSystemBlockModel();
            // Records the bare login name without its domain.
            model.CurrentUserLogin = _name;
            AuditLog.LogAuditRecord(AuditLog.MessageType.SuccessfulLogin, PrepareLogProperties(), model);
        }

        private void LogUnsuccessfulLogin()
        {
            var model = AuditLog.CreateSystemBlockModel();
            model.CurrentUserLogin = _name;
            AuditLog.LogAuditRecord(AuditLog.MessageType.UnsuccessfulLogin, PrepareLogProperties(), model);
        }

        private void LogLogout()
        {
            // Logs with an empty property set, so the authentication method is not part of logout
            // records.
            AuditLog.LogAuditRecord(AuditLog.MessageType.Logout, new SortedDictionary<string, string>(), true);
        }
    }
}

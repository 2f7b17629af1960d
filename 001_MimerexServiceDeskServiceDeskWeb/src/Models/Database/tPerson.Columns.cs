using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mimerex.API.Common;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Maps dbo.tPerson through Dapper.Contrib: the person's columns, the lookups of one person and
    /// the person's language, time zone and signature.
    /// </summary>
    [Table("dbo.tPerson")]
    public partial class tPerson
    {
        [Key]
        public virtual int iPersonId { get; set; }
        public virtual string sPerson { get; set; }
        public virtual string sPersonLogin { get; set; }
        public virtual string sPersonPswd { get; set; }
        public virtual string sPersonEmail { get; set; }
        public virtual string Email2 { get; set; }
        public virtual string sPersonUrgentEmail { get; set; }
        public virtual string sPersonPhone { get; set; }
        public virtual string Phone2 { get; set; }
        public virtual string sPersonMobile { get; set; }
        public virtual string sPersonOffice { get; set; }
        public virtual string sPersonDepartment { get; set; }
        public virtual string sPersonWorkPosition { get; set; }
        public virtual string sPersonPersonalNumber { get; set; }
        public virtual string sPersonCity { get; set; }
        public virtual string sPersonCountry { get; set; }
        public virtual string sPersonCountryAbbr { get; set; }
        public virtual int? iPersonCountryCode { get; set; }
        public virtual string sPersonPreferredLanguage { get; set; }
        public virtual string mPersonContact { get; set; }
        public virtual string mPersonNotes { get; set; }
        public virtual string sPersonAdGuid { get; set; }
        public virtual string sPersonSID { get; set; }
        public virtual string SamAccountName { get; set; }
        public virtual string AzureAdObjectId { get; set; }
        public virtual string AadAppClientId { get; set; }
        public virtual string AadAppTenantId { get; set; }
        public virtual int? iPersonLocaleId { get; set; }
        public virtual string TimeZone { get; set; }
        public virtual int? liAccountId { get; set; }
        public virtual int? liPersonManagerPersonId { get; set; }
        public virtual int? liPersonDelegatePersonId { get; set; }
        public virtual int PersonBehaviorId { get; set; }
        public virtual bool App { get; set; }
        public virtual bool bPersonAccountDisabled { get; set; }
        public virtual bool bPersonGuest { get; set; }
        public virtual bool bPersonShared { get; set; }
        public virtual bool bHidden { get; set; }
        public virtual bool IsOutOfOffice { get; set; }
        public virtual DateTime? OutOfOfficeSince { get; set; }
        public virtual DateTime? OutOfOfficeUntil { get; set; }
        public virtual DateTime? dPersonCreated { get; set; }
        public virtual DateTime? dPersonRemoved { get; set; }
        public virtual byte[] PersonPortrait { get; set; }
        public virtual string PersonPortraitHash { get; set; }

        /// <summary>
        /// The company name a requester gave; not a column (the organization is liAccountId).
        /// </summary>
        [Write(false)]
        public virtual string sPersonCompany { get; set; }

        private tAccount _account;

        /// <summary>
        /// The person's organization, read once; null without liAccountId.
        /// </summary>
        [Write(false)]
        public tAccount Account
        {
            get
            {
                if (_account == null && liAccountId.HasValue)
                    _account = tAccount.Get(liAccountId.Value);
                return _account;
            }
        }

        /// <summary>
        /// The person came from Azure AD: an Azure AD object id is stored.
        /// </summary>
        [Write(false)]
        public bool IsFromAad => !string.IsNullOrEmpty(AzureAdObjectId);

        /// <summary>
        /// The login, or the SAM account name when the person has no login.
        /// </summary>
        [Write(false)]
        public string LoginUpnOrSan => !string.IsNullOrEmpty(sPersonLogin) ? sPersonLogin : SamAccountName;

        public static tPerson Get(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<tPerson>(id, scope.Transaction);
            }
        }

        /// <summary>
        /// The first person (not removed) with this e-mail address as the first or the second
        /// address; null when there is none.
        /// </summary>
        public static tPerson Get(string sPersonEmail)
        {
            if (string.IsNullOrWhiteSpace(sPersonEmail))
                return null;
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tPerson>(@"
                    SELECT TOP 1 * FROM tPerson
                    WHERE (sPersonEmail = @email OR Email2 = @email) AND dPersonRemoved IS NULL
                    ORDER BY CASE WHEN sPersonEmail = @email THEN 0 ELSE 1 END, iPersonId",
                    new { email = sPersonEmail.Trim() }, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// The guest person (bPersonGuest), who stands for unregistered requesters; null when there
        /// is none.
        /// </summary>
        public static tPerson GetGuest()
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tPerson>("SELECT TOP 1 * FROM tPerson WHERE bPersonGuest = 1 AND dPersonRemoved IS NULL ORDER BY iPersonId",
                    null, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// 0 when there is no guest person.
        /// </summary>
        public static int GetGuestPersonId()
        {
            return GetGuest()?.iPersonId ?? 0;
        }

        /// <summary>
        /// The system person (bPersonSystem), the author of what the application does by itself.
        /// </summary>
        public static tPerson GetSystemPerson()
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tPerson>("SELECT TOP 1 * FROM tPerson WHERE bPersonSystem = 1 ORDER BY iPersonId",
                    null, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// The one person (not removed, not the guest) with this e-mail address as the first or the
        /// second address; null when no person or more than one has it.
        /// </summary>
        public static tPerson GetUnique(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return null;
            using (var scope = ConnectionScope.Get())
            {
                var persons = scope.Connection.Query<tPerson>(@"
                    SELECT TOP 2 * FROM tPerson
                    WHERE (sPersonEmail = @email OR Email2 = @email) AND dPersonRemoved IS NULL AND bPersonGuest = 0",
                    new { email = email.Trim() }, scope.Transaction).ToList();
                return persons.Count == 1 ? persons[0] : null;
            }
        }

        /// <summary>
        /// The person with this phone or mobile number; the guest person when nobody has it.
        /// </summary>
        public static tPerson GetByPhoneNumber(string phoneNumber)
        {
            using (var scope = ConnectionScope.Get())
            {
                var person = scope.Connection.Query<tPerson>(@"
                    SELECT TOP 1 * FROM tPerson
                    WHERE (sPersonPhone = @phone OR Phone2 = @phone OR sPersonMobile = @phone) AND dPersonRemoved IS NULL AND bPersonGuest = 0
                    ORDER BY iPersonId",
                    new { phone = phoneNumber.Trim() }, scope.Transaction).FirstOrDefault();
                return person ?? GetGuest();
            }
        }

        /// <summary>
        /// The section of the person's latest request (as requester); 0 when the person has none.
        /// </summary>
        public static int GetLastUsedService(int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(@"
                    SELECT TOP 1 liHdTicketHdSectionId FROM tHdTicket
                    WHERE liHdTicketUserPersonId = @personId AND dHdTicketRemoved IS NULL
                    ORDER BY dHdTicket DESC, iHdTicketId DESC",
                    new { personId }, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// The person whose user node the given object is under (the object's own parent node is a
        /// person's user node); 0 when it is not.
        /// </summary>
        public static int GetPersonIdBySubNodeId(int nodeId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(@"
                    SELECT TOP 1 AUP.PersonId
                    FROM tblNode N
                    JOIN vAssetUserPerson AUP ON AUP.NodeId = N.lintParentId
                    JOIN tPerson P ON P.iPersonId = AUP.PersonId
                    WHERE N.intNodeId = @nodeId AND P.dPersonRemoved IS NULL",
                    new { nodeId }, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// The person's locale, or the database's default locale when the person has none.
        /// </summary>
        public int LocaleId()
        {
            return iPersonLocaleId ?? tLocale.GetDefaultDbLocaleId();
        }

        /// <summary>
        /// Two-letter ISO code of the person's language (the locale id is a Windows LCID).
        /// </summary>
        public string Get2CharLangCode()
        {
            return CultureInfo.GetCultureInfo(LocaleId()).TwoLetterISOLanguageName;
        }

        /// <summary>
        /// Full-text search is used only for Czech (locale 1029) and only when the database server
        /// has full-text search installed; the server's answer is cached.
        /// </summary>
        public bool GetCachedFTSEnabled()
        {
            if (LocaleId() != 1029)
                return false;
            return CacheUtil.GetOrCreateCachedItem("FullTextInstalled", () =>
            {
                using (var scope = ConnectionScope.Get())
                {
                    return scope.Connection.Query<int?>("SELECT CAST(FULLTEXTSERVICEPROPERTY('IsFullTextInstalled') AS int)",
                        null, scope.Transaction).FirstOrDefault() == 1;
                }
            }, 120);
        }

        private TimeZoneInfo UserTimeZone()
        {
            string id = string.IsNullOrEmpty(TimeZone) ? DbProperty.DefaultTimeZone : TimeZone;
            if (string.IsNullOrEmpty(id))
                return TimeZoneInfo.Utc;
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
                return TimeZoneInfo.Utc;
            }
        }

        /// <summary>
        /// UTC to the person's time zone (the person's own, else the default time zone).
        /// </summary>
        public DateTime ConvertUtcDateToLocal(DateTime utc)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Unspecified), UserTimeZone());
        }

        public string ConvertUtcDateToLocal(DateTime utc, string format)
        {
            return ConvertUtcDateToLocal(utc).ToString(format);
        }

        public string ConvertUtcDateToLocal(DateTime? utc, string format)
        {
            return utc.HasValue ? ConvertUtcDateToLocal(utc.Value, format) : string.Empty;
        }

        /// <summary>
        /// A time in the person's time zone to UTC.
        /// </summary>
        public DateTime ConvertLocalDateToUtc(DateTime local)
        {
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), UserTimeZone());
        }

        /// <summary>
        /// The person as the API's ticket code takes it: a copy, so the API does not change the
        /// signed-in person's details.
        /// </summary>
        public tPerson ToApiPerson()
        {
            return (tPerson)MemberwiseClone();
        }

        /// <summary>
        /// The HTML of the person's signature for a request (its section) or a section: the
        /// person's own signature for that section or for all sections first, then a group
        /// signature (no person) for that section or for all sections; null when there is none.
        /// </summary>
        public string DefaultEmailSignatureHtml(int ticketId = 0, int sectionId = 0)
        {
            return DefaultSignature(ticketId, sectionId)?.EmailSignatureHtml;
        }

        /// <summary>
        /// The plain text of the signature DefaultEmailSignatureHtml picks.
        /// </summary>
        public string DefaultEmailSignature(int ticketId = 0, int sectionId = 0)
        {
            return DefaultSignature(ticketId, sectionId)?.mEmailSignatureText;
        }

        private tEmailSignature DefaultSignature(int ticketId, int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (ticketId != 0)
                    sectionId = scope.Connection.Query<int>("SELECT liHdTicketHdSectionId FROM tHdTicket WHERE iHdTicketId = @ticketId",
                        new { ticketId }, scope.Transaction).FirstOrDefault();
                return scope.Connection.Query<tEmailSignature>(@"
                    SELECT TOP 1 S.* FROM tEmailSignature S
                    JOIN EmailSignatureHdSection SH ON SH.EmailSignatureId = S.iEmailSignatureId
                    WHERE (S.liEmailSignaturePersonId = @personId OR S.liEmailSignaturePersonId IS NULL)
                        AND (SH.HdSectionId = @sectionId OR SH.HdSectionId IS NULL)
                    ORDER BY CASE WHEN S.liEmailSignaturePersonId IS NULL THEN 1 ELSE 0 END,
                        CASE WHEN SH.HdSectionId IS NULL THEN 1 ELSE 0 END, S.iEmailSignatureId",
                    new { personId = iPersonId, sectionId }, scope.Transaction).FirstOrDefault();
            }
        }
    }
}

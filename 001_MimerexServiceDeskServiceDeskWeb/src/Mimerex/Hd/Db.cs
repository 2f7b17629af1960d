using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Mimerex.Hd
{
    /// <summary>
    /// Person lookups of the service desk that run on a given connection and transaction.
    /// </summary>
    public static class Db
    {
        private class PersonRow
        {
            public string sPerson { get; set; }
            public string sPersonWorkPosition { get; set; }
            public string sPersonCompany { get; set; }
            public string sPersonDepartment { get; set; }
            public string sPersonPhone { get; set; }
            public string sPersonMobile { get; set; }
            public string sPersonEmail { get; set; }
        }

        /// <summary>
        /// The person's language (tPerson.iPersonLocaleId), else the database's (tDb.iDbLocaleId),
        /// else the invariant culture.
        /// </summary>
        public static CultureInfo GetPersonLanguageOrDefault(SqlConnection connection, SqlTransaction transaction, int personId)
        {
            int? localeId = connection.QueryFirstOrDefault<int?>("SELECT iPersonLocaleId FROM tPerson WHERE iPersonId = @personId", new { personId }, transaction);
            if (localeId == null || localeId == 0)
                localeId = connection.QueryFirstOrDefault<int?>("SELECT TOP 1 iDbLocaleId FROM tDb", null, transaction);
            if (localeId != null && localeId != 0)
            {
                try
                {
                    return new CultureInfo(localeId.Value);
                }
                catch (CultureNotFoundException)
                {
                }
            }
            return CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// A signature made from the person's details (name, position, company and department,
        /// phones, e-mail), one per line: HTML lines in a div, else plain text lines.
        /// </summary>
        public static string GetGeneratedSignature(SqlConnection connection, SqlTransaction transaction, int personId, bool html)
        {
            var person = connection.QueryFirstOrDefault<PersonRow>(@"
SELECT sPerson, sPersonWorkPosition, sPersonCompany, sPersonDepartment, sPersonPhone, sPersonMobile, sPersonEmail
FROM tPerson WHERE iPersonId = @personId", new { personId }, transaction);
            if (person == null)
                return string.Empty;
            var lines = new List<string>
            {
                person.sPerson,
                person.sPersonWorkPosition,
                string.Join(", ", new[] { person.sPersonCompany, person.sPersonDepartment }.Where(s => !string.IsNullOrWhiteSpace(s))),
                person.sPersonPhone,
                person.sPersonMobile,
                person.sPersonEmail
            }.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            if (!html)
                return string.Join(Environment.NewLine, lines);
            return "<div>" + string.Join("<br />", lines.Select(WebUtility.HtmlEncode)) + "</div>";
        }
    }
}

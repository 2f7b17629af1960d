/*
 * Plain container for a person's contact details: name, two e-mails, three phone numbers, company,
 * department, office, position, a free-text contact note, a shared flag and an optional account
 * id. It holds no logic; the empty constructor leaves every string null, bPersonShared false and
 * liAccountId null.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class UserContactsModel
    {
        #region Properties
        public string sPerson { get; set; }

        public string sPersonEmail { get; set; }
        public string Email2 { get; set; }

        public string sPersonPhone { get; set; }
        public string Phone2 { get; set; }
        public string sPersonMobile { get; set; }

        public string sPersonCompany { get; set; }
        public string sPersonDepartment { get; set; }
        public string sPersonOffice { get; set; }
        public string sPersonWorkPosition { get; set; }

        public string mPersonContact { get; set; }

        public bool bPersonShared { get; set; }

        /// <summary>
        /// Nullable, so a contact without an account stays null instead of 0.
        /// </summary>
        public int? liAccountId { get; set; }
        #endregion

        #region Constructors
        public UserContactsModel()
        {
        }
        #endregion
    }
}

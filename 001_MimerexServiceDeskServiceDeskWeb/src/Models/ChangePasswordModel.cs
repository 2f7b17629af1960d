/*
 * Holds the current, new and repeated new password from a change-password form. On construction it
 * loads the signed-in user's tPerson record, which IsFromAd then reads.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Data.SqlClient;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class ChangePasswordModel
    {
        #region Properties

        [NoTrim]
        public string CurrentPassword { get; set; }

        [NoTrim]
        public string NewPassword { get; set; }

        [NoTrim]
        public string NewPasswordAgain { get; set; }

        tPerson person { get; set; }
        #endregion

        #region Constructors
        public ChangePasswordModel()
        {
            // The record is fetched once here, so IsFromAd reflects the person as loaded when the
            // model was built.
            person = tPerson.Get(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
        }
        #endregion

        public bool IsFromAd
        {
            get
            {
                // True when the loaded person has a non-empty sPersonAdGuid.
                return !String.IsNullOrEmpty(person.sPersonAdGuid);
            }
        }

    }
}

/*
 * Carries a person id and two password entries for a password change, loading the person lazily to
 * report whether the account has an AD GUID.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SetPasswordModel
    {
        private tPerson _person;


        public int PersonId { get; set; }
        [NoTrim()]
        public string NewPassword { get; set; }
        [NoTrim()]
        public string NewPasswordAgain { get; set; }

        private tPerson Person
        {
            get
            {
                // The parameterless constructor leaves the cache empty, so the first read fetches
                // the person by PersonId.
                if (_person == null)
                {
                    _person = tPerson.Get(PersonId);
                }

                return _person;
            }
            set
            {
                _person = value;
            }
        }

        public SetPasswordModel()
        {
        }

        public SetPasswordModel(int personId)
        {
            PersonId = personId;
            Person = tPerson.Get(personId);
        }

        /// <summary>
        /// True when the loaded person's sPersonAdGuid is non-empty.
        /// </summary>
        public bool IsFromAd => !string.IsNullOrEmpty(Person.sPersonAdGuid);
    }
}

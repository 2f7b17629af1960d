/*
 * Holds a person id and name for the profile-assignment form, plus the id and name of the model
 * person chosen on it.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SetProfileModel
    {
        public int PersonId { get; set; }
        public string Name { get; set; }

        public int ModelPersonId { get; set; }
        public string ModelPersonName { get; set; }

        public SetProfileModel() { }

        public SetProfileModel(int personId)
        {
            PersonId = personId;
            // The person's name is looked up once, at construction time.
            var person = tPerson.Get(personId);
            Name = person.sPerson;
        }
    }
}

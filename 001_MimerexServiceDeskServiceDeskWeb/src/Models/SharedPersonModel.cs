/*
 * Moves a person's contact details between a stored person record, a shared form model and a
 * ticket's requester fields. The constructor that takes a person copies the record's fields and,
 * when an account id is set, reads that account inside a connection scope to fill the company
 * name. GetSharedPerson writes the form values back onto a person loaded by id, by default the
 * current principal's, and FillTicketFields copies the same values onto a ticket. Validate
 * requires only a name.
 */
using Dapper.Contrib.Extensions;
using System.ComponentModel.DataAnnotations;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data.ConnectionScope;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using tHdTicket = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket;
using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SuggestAccountModel
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public SuggestAccountModel(int id, string name)
        {
            this.Name = name;
            this.Id = id;
        }
    }

    /// <summary>
    /// A role id and name with a checked flag; the parameterless constructor leaves them at 0, null
    /// and false.
    /// </summary>
    public class EditPersonCheckBoxList
    {
        public EditPersonCheckBoxList() { }

        public EditPersonCheckBoxList(int iRoleId, string sRole, bool isChecked)
        {
            this.iRoleId = iRoleId;
            this.sRole = sRole;
            this.isChecked = isChecked;
        }
        public int iRoleId { get; set; }
        public string sRole { get; set; }
        public bool isChecked { get; set; }
    }

    public class SharedPersonModel
    {
        [Display(ResourceType = typeof(Resources.Localization), Name = "Person")]
        public string name { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public string mobile { get; set; }
        public string company { get; set; }
        public string department { get; set; }
        public string office { get; set; }
        public string workPosition { get; set; }
        public string additionalContacts { get; set; }
        /// <summary>
        /// The constructor sets this to false; Validate sets it to true when the name is empty.
        /// </summary>
        public bool expanded { get; set; }

        public SharedPersonModel(tPerson person)
        {
            this.expanded = false;
            this.name = person.sPerson;
            this.email = person.sPersonEmail;
            this.phone = person.sPersonPhone;
            this.mobile = person.sPersonMobile;
            this.department = person.sPersonDepartment;
            this.office = person.sPersonOffice;
            this.workPosition = person.sPersonWorkPosition;
            this.additionalContacts = person.mPersonContact;
            // Company is filled only from the linked account; without an account id it stays null,
            // and the record's own sPersonCompany is not read.
            if (person.liAccountId != null)
            {
                using (ScopeInfo ctx = Get())
                {
                    // Dapper.Contrib's Get returns null when no row matches, so a dangling account
                    // id makes the next line throw.
                    var acc = ctx.Connection.Get<tAccount>((int)person.liAccountId, ctx.Transaction);
                    this.company = acc.sAccount;
                }
            }
        }

        /// <summary>
        /// Leaves every field null and expanded false.
        /// </summary>
        public SharedPersonModel() { }

        public tPerson GetSharedPerson()
        {
            return GetSharedPerson(PersonPrincipal.CurrentPersonId);
        }

        public tPerson GetSharedPerson(int id)
        {
            using (ScopeInfo ctx = Get())
            {
                // A missing id yields null here, which the overload below turns into an
                // ArgumentException.
                var person = ctx.Connection.Get<tPerson>(id, ctx.Transaction);
                return GetSharedPerson(person);
            }
        }

        public tPerson GetSharedPerson(tPerson person)
        {
            if (person == null)
            {
                throw new ArgumentException("Person not found.");
            }
            // Every mapped field is overwritten, null values included; the same instance is
            // returned and nothing is saved here.
            person.sPerson = name;
            person.sPersonEmail = email;
            person.sPersonPhone = phone;
            person.sPersonMobile = mobile;
            person.sPersonOffice = office;
            person.sPersonDepartment = department;
            person.sPersonWorkPosition = workPosition;
            person.mPersonContact = additionalContacts;
            person.sPersonCompany = company;
            return person;
        }

        public bool Validate()
        {
            // A whitespace-only name passes, since only null or empty fails.
            if (String.IsNullOrEmpty(this.name))
            {
                this.expanded = true;
                return false;
            }
            return true;
        }

        public void FillTicketFields(tHdTicket ticket)
        {
            // Uses the same field mapping as GetSharedPerson, but onto the ticket and without
            // checking Validate first.
            ticket.sHdTicketUser = this.name;
            ticket.sHdTicketUserEmail = this.email;
            ticket.sHdTicketUserPhone = this.phone;
            ticket.sHdTicketUserMobile = this.mobile;
            ticket.sHdTicketUserOffice = this.office;
            ticket.sHdTicketUserDepartment = this.department;
            ticket.sHdTicketUserWorkPosition = this.workPosition;
            ticket.mHdTicketUserContact = this.additionalContacts;
            ticket.sHdTicketUserCompany = this.company;
        }
    }
}

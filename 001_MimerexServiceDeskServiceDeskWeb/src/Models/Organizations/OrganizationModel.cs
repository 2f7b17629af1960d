/*
 * Loads, saves, soft-deletes and restores organization rows in tAccount through Dapper, with each
 * operation taking its connection and transaction from ConnectionScope. The model extends tAccount
 * with two tAddress objects, a delete flag for each, and custom column values kept in
 * tAccountCust. GetOrganization loads the account first and then its addresses and custom columns.
 * CreateOrUpdate writes the addresses first so their ids can be stored on the account, saves the
 * account, removes flagged addresses only after the account stops referring to them, and finally
 * saves the custom values under the account id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Mimerex.API.Utils;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Organizations
{
    /// <summary>
    /// Because it inherits the tAccount columns, "select * from tAccount" maps straight onto this
    /// type, and Update&lt;tAccount&gt; and Insert&lt;tAccount&gt; save it as an account row.
    /// </summary>
    public class OrganizationModel : tAccount
    {
        //ID nezadavat!!! Data bude vzdy REQUIRED
        [System.ComponentModel.DataAnnotations.Required]
        public override string sAccount
        {
            // The getter and setter pass straight through to the base property; the override
            // exists only to carry the Required attribute.
            get { return base.sAccount; }
            set { base.sAccount = value; }
        }

        /// <summary>
        /// GetOrganization fills this address and CreateOrUpdate writes it. When DeleteAddress is
        /// set on an existing account, the account's link is cleared and the address row is
        /// deleted.
        /// </summary>
        public tAddress Address { get; set; }
        public bool DeleteAddress { get; set; } //flag pro uložení, odebrání vazby na tAdressu

        public tAddress Address2 { get; set; }
        public bool DeleteAddress2 { get; set; } //flag pro uložení, odebrání vazby na tAdressu

        /// <summary>
        /// Starts as an empty set for tAccountCust. GetOrganization replaces it with the loaded
        /// record's CustomColumns.
        /// </summary>
        public CustomColumns CustomCols { get; set; }

        /// <summary>
        /// Length limits exposed as public fields; no method in this class checks them.
        /// </summary>
        public int MaxAccountLength = 255;
        public int MaxWebLength = 50;
        public int MaxEmailLength = 50;
        public int MaxPhoneLength = 30;
        public int MaxFaxLength = 30;
        public int MaxIdLength = 20;

        public OrganizationModel()
        {
            this.CustomCols = new CustomColumns(true, "tAccountCust");
        }

        /// <summary>
        /// An id of 0 returns a new model whose addresses are empty tAddress objects. An id with no
        /// matching row returns a new model whose name is the localized not-found text and whose
        /// addresses stay null.
        /// </summary>
        public static OrganizationModel GetOrganization(int id)
        {
            //pokud je id 0, jedná se o přidání nové společnosti
            OrganizationModel m = new OrganizationModel();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                if (id != 0)
                    m = scope.Connection.Query<OrganizationModel>("select * from tAccount where iAccountId = @AccountId", new { AccountId = id }, scope.Transaction).SingleOrDefault();
            }

            if(m != null)
            {
                m.Address = GetAddress(m.AddressId);
                m.Address2 = GetAddress(m.Address2Id);

                m.CustomCols = m.CustomColumns;
            }
            else
            {
                m = new OrganizationModel();
                m.sAccount = Localization.RecordDoesNotExist;
            }

            return m;
        }

        /// <summary>
        /// A null or 0 id gives a new empty tAddress without querying. An id with no matching row
        /// gives null from SingleOrDefault.
        /// </summary>
        public static tAddress GetAddress(int? id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                tAddress addr = new tAddress();
                if (id.HasValue && id != 0)
                    addr = scope.Connection.Query<tAddress>("select * from tAddress where id = @id", new { id = id.Value }, scope.Transaction).SingleOrDefault();

                return addr;
            }
        }

        public static bool Delete(string ids)
        {
            List<int> iOrganizationIds = ids.ToIntList(',');
            if (iOrganizationIds.Count() == 0)
            {
                return false;
            }
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                //nejprve smaze pracovniky
                scope.Connection.Execute("update tPerson set dPersonRemoved = getutcdate() where liAccountId in @organizationIds and dPersonRemoved is null", new { organizationIds = iOrganizationIds }, scope.Transaction);
                //nyní smaze společnosti
                scope.Connection.Execute("update tAccount set dRemoved = getutcdate() where iAccountId in @organizationIds and dRemoved is null", new { organizationIds = iOrganizationIds }, scope.Transaction);
                //reset relationed account
                scope.Connection.Execute("update tHdTicket set RelatedAccountId = null where RelatedAccountId in @organizationIds", new { organizationIds = iOrganizationIds }, scope.Transaction);
            }
            return true;
        }

        /// <summary>
        /// Splits ids on commas and runs one update per piece, clearing only dRemoved. Persons
        /// marked removed by Delete stay removed, and the method returns true in every case.
        /// </summary>
        public static bool Recover(string ids)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string updQuery = string.Empty;
                foreach (string iOrganizationId in ids.Split(','))
                {
                    updQuery = "UPDATE tAccount SET dRemoved = NULL WHERE iAccountId = @id";
                    scope.Connection.Execute(updQuery, new { id = iOrganizationId }, scope.Transaction);
                }
            }
            return true;
        }

        public static bool CreateOrUpdate(OrganizationModel model)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                //AddressFirst
                if (model.AddressId != null && model.AddressId != 0)
                {
                    //Update or Delete, record exists
                    scope.Connection.Update(model.Address, scope.Transaction);
                }
                else
                {
                    // A new address row is written only when its id is 0 and at least one of City,
                    // Country, ZIP or Street is filled. After an insert, Address.id is copied onto
                    // AddressId below.
                    if (IsAddressFilled(model.Address) && model.Address.id == 0)
                    {
                        //Insert only with not empty fields and new addresss
                        scope.Connection.Insert(model.Address, scope.Transaction);
                    }
                }
                //AddressSecond
                if (model.Address2Id != null && model.Address2Id != 0)
                {
                    //Update or Delete, record exists
                    scope.Connection.Update(model.Address2, scope.Transaction);
                }
                else
                {
                    if (IsAddressFilled(model.Address2) && model.Address2.id == 0)
                    {
                        //Insert only with not empty fields and new addresss
                        scope.Connection.Insert(model.Address2, scope.Transaction);
                    }
                }

                model.dModified = DateTime.Now;
                model.liModifiedPersonId = PersonPrincipal.CurrentPersonId;
                // An address that was never stored still has id 0. The next two checks turn that
                // into null, so a blank new address leaves AddressId null.
                model.AddressId = model.Address.id;
                model.Address2Id = model.Address2.id;

                if (model.AddressId == 0)
                    model.AddressId = null;
                if (model.Address2Id == 0)
                    model.Address2Id = null;

                if (model.iAccountId != 0)
                {
                    // References are kept before the links are cleared, and the account row is
                    // updated before the address rows are deleted. As a result, the account never
                    // points at an address that has already been deleted.
                    tAddress addr1Copy = model.Address;
                    if (model.DeleteAddress)
                        model.AddressId = null;

                    tAddress addr2Copy = model.Address2;
                    if (model.DeleteAddress2)
                        model.Address2Id = null;

                    scope.Connection.Update<tAccount>(model, scope.Transaction);

                    if (model.DeleteAddress)
                        scope.Connection.Delete(addr1Copy, scope.Transaction);

                    if (model.DeleteAddress2)
                        scope.Connection.Delete(addr2Copy, scope.Transaction);
                }
                else
                {
                    //vlozeni noveho
                    model.dCreated = DateTime.Now;
                    model.liCreatedPersonId = PersonPrincipal.CurrentPersonId;
                    scope.Connection.Insert<tAccount>(model, scope.Transaction);
                }

                // For a new account, the custom column set takes iAccountId after the insert, so
                // its values are saved under the account's id.
                if (model.CustomCols.Id == 0)
                    model.CustomCols.Id = model.iAccountId;

                model.CustomCols.UpdateValues();

                return true;
            }
        }

        /// <summary>
        /// Exact name match that excludes the given id, so passing 0 checks all accounts. Rows
        /// marked removed still count. One matching row returns true, and no rows return false
        /// through SingleOrDefault.
        /// </summary>
        public static bool NameAlreadyTaken(int organizationId, string name)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var query = "select TOP 1 1 from tAccount where sAccount = @name and iAccountId != @id";
                var result = scope.Connection.Query<bool>(query, new { id = organizationId, name = name }, scope.Transaction).SingleOrDefault();

                return result;
            }
        }

        private static bool IsAddressFilled(tAddress address)
        {
            // True when any one of the four fields is non-empty; other address fields are not
            // checked.
            return (!String.IsNullOrEmpty(address.City) ||
                    !String.IsNullOrEmpty(address.Country) ||
                    !String.IsNullOrEmpty(address.ZIP) ||
                    !String.IsNullOrEmpty(address.Street));
        }
    }
}

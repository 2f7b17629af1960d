/*
 * Represents one license access right row, mapped by Dapper.Contrib, that saves itself through
 * ConnectionScope and writes an audit record after each create, update or delete. Update reads the
 * stored row first so LogLicRightChanged can compare old and new values. Create and Delete log a
 * full snapshot of the right. Person, role and organization ids are turned into display names
 * through tPerson, tRole and the object service.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using static Mimerex.API.Common.AuditLog;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.LicRight")]
	public class LicRight
	{
		/// <summary>
		/// Only GetOrganizationName uses this. A new ObjectService is built for every LicRight
		/// instance, including the ones Dapper creates when it reads rows.
		/// </summary>
		private IObjectService nodeService = new ObjectService();

		public void Create()
		{
			using (var ts = ConnectionScope.Get())
			{
				ts.Connection.Insert(this, ts.Transaction);
			}

			LogLicRightCreatedRemoved(MessageType.LicRightCreated);
		}

		public void Update()
		{
			LicRight original = null;

			using (var ts = ConnectionScope.Get())
			{
				// The stored row is read before the update, in the same scope, so the change log
				// can compare old and new values. Reading it after Update would return this
				// instance's values, and every field would look unchanged.
				original = ts.Connection.Get<LicRight>(id, ts.Transaction);

				ts.Connection.Update(this, ts.Transaction);
			}

			LogLicRightChanged(original);
		}

		public void Delete()
		{
			using (var ts = ConnectionScope.Get())
			{
				ts.Connection.Delete(this, ts.Transaction);
			}

			LogLicRightCreatedRemoved(MessageType.LicRightRemoved);
		}

		public static void Delete(int id)
		{
			using (var ts = ConnectionScope.Get())
			{
				// Loads the full row so the instance Delete can log the person, organization and
				// flags of the right it removes.
				LicRight lr = ts.Connection.Get<LicRight>(id, ts.Transaction);

				lr.Delete();
			}
		}

		private void LogLicRightCreatedRemoved(MessageType logType)
		{
			// A flag prints Yes only when its value is 1. A value of 0, null or any other byte
			// prints No.
			var logParameters = new List<KeyValuePair<string, string>>
			{
				new KeyValuePair<string, string>("Group/person", GetPersonNameOrRoleName(this)),
				new KeyValuePair<string, string>("Licenses belonging to the organization", GetOrganizationName(this)),
				new KeyValuePair<string, string>("Allow read", (CanRead == 1) ? "Yes" : "No"),
				new KeyValuePair<string, string>("Allow change", (CanModify == 1) ? "Yes" : "No")
			};

			LogAuditRecord(logType, logParameters, true);
		}

		private void LogLicRightChanged(LicRight original)
		{
			var logParameters = new List<KeyValuePair<string, string>>();

			// Person and role are treated as one pair. If either id changed, both the old and the
			// new display name are logged; otherwise only the current name is logged.
			if (original.PersonId == PersonId && original.RoleId == RoleId)
				logParameters.Add(new KeyValuePair<string, string>("Group/person", GetPersonNameOrRoleName(this)));
			else
			{
				logParameters.Add(new KeyValuePair<string, string>("Group/person (original)", GetPersonNameOrRoleName(original)));
				logParameters.Add(new KeyValuePair<string, string>("Group/person (new)", GetPersonNameOrRoleName(this)));
			}

			if (original.NodeId == NodeId)
				logParameters.Add(new KeyValuePair<string, string>("Licenses belonging to the organization", GetOrganizationName(this)));
			else
			{
				logParameters.Add(new KeyValuePair<string, string>("Licenses belonging to the organization (original)", GetOrganizationName(original)));
				logParameters.Add(new KeyValuePair<string, string>("Licenses belonging to the organization (new)", GetOrganizationName(this)));
			}

			// A flag is logged only when it changed. Both sides are byte?, so null equals null,
			// while null and 0 count as different.
			if ((byte?)original.CanRead != CanRead)
			{
				logParameters.Add(new KeyValuePair<string, string>("Allow read (original)", (original.CanRead == 1) ? "Yes" : "No"));
				logParameters.Add(new KeyValuePair<string, string>("Allow read (new)", (CanRead == 1) ? "Yes" : "No"));
			}

			if ((byte?)original.CanModify != CanModify)
			{
				logParameters.Add(new KeyValuePair<string, string>("Allow change (original)", (original.CanModify == 1) ? "Yes" : "No"));
				logParameters.Add(new KeyValuePair<string, string>("Allow change (new)", (CanModify == 1) ? "Yes" : "No"));
			}

			LogAuditRecord(MessageType.LicRightChanged, logParameters, true);
		}

		private string GetPersonNameOrRoleName(LicRight lr)
		{
			var name = string.Empty;

			// When both ids are set, the role name replaces the person name. When neither is set,
			// the result is an empty string.
			if (lr.PersonId != null)
			{
				var person = tPerson.Get((int)lr.PersonId);
				name = person.sPerson + " (" + person.LoginUpnOrSan + ")";
			}

			if (lr.RoleId != null)
				name = tRole.GetById((int)lr.RoleId).sRole;

			return name;
		}

		private string GetOrganizationName(LicRight lr)
		{
			// Returns the literal text NULL, not a null reference, when the right has no
			// organization.
			var name = "NULL";

			if (lr.NodeId != null)
				name = nodeService.GetNodeName((int)lr.NodeId);

			return name;
		}

		
		public virtual byte? CanModify { get; set; }
		
		public virtual byte? CanRead { get; set; }
		
		[Key]
		public virtual int id { get; set; }
		
		public virtual int? NodeId { get; set; }
		
		public virtual int? PersonId { get; set; }
		
		public virtual int? RoleId { get; set; }
	}
}

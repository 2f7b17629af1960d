using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.API.Setting;
using Mimerex.Context;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Security-relevant events (sign-ins, changes of rights and settings) written to the table
    /// AuditLog: the kind of event, its parameters as "name: value" lines and, on request, the
    /// system block (who, from which computer and address, in which application).
    /// </summary>
    public static class AuditLog
    {
        public enum MessageType
        {
            SuccessfulLogin = 1,
            UnsuccessfulLogin = 2,
            Logout = 3,
            LogOnFailed = 4,
            AzureAdUserRegistered = 5,
            UserCreatingInDbMode = 6,
            UserRecordChange = 7,
            UserSettingChanged = 8,
            AddingPersonToGroup = 9,
            RemovingPersonFromGroup = 10,
            AddedGroupMembership = 11,
            DeletedGroup = 12,
            Edit = 13,
            AddNewDataQuery = 14,
            EditDataQuery = 15,
            DeleteDataQuery = 16,
            AddPermissionForQuery = 17,
            DeletePermissionForQuery = 18,
            LicRightCreated = 19,
            LicRightChanged = 20,
            LicRightRemoved = 21,
            DiActDocSignFailedWrongPass = 22,
            Info_DocumentFolderRight_NewCreated = 23,
            Info_DocumentFolderRight_Edited = 24,
            Info_DocumentFolderRight_Deleted = 25
        }

        /// <summary>
        /// Who did it and from where; filled from ProviderSetting.ApplicationContextProvider.
        /// </summary>
        public class SystemBlockModel
        {
            public string ApplicationName { get; set; }
            public int PersonId { get; set; }
            public string CurrentUserLogin { get; set; }
            public string ComputerName { get; set; }
            public string IPAddress { get; set; }
            public string Organization { get; set; }
        }

        public static SystemBlockModel CreateSystemBlockModel()
        {
            var provider = ProviderSetting.ApplicationContextProvider;
            var model = new SystemBlockModel();
            if (provider != null)
            {
                model.ApplicationName = provider.GetApplicationName();
                model.PersonId = provider.GetCurrentPersonId();
                model.ComputerName = provider.GetUserComputerName();
                model.IPAddress = provider.GetUserIPAddress();
                model.Organization = provider.GetOrganization();
            }
            return model;
        }

        public static void LogAuditRecord(MessageType messageType, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            LogAuditRecord(messageType, parameters, null);
        }

        public static void LogAuditRecord(MessageType messageType, IEnumerable<KeyValuePair<string, string>> parameters, bool addSystemBlock)
        {
            LogAuditRecord(messageType, parameters, addSystemBlock ? CreateSystemBlockModel() : null);
        }

        public static void LogAuditRecord(MessageType messageType, IEnumerable<KeyValuePair<string, string>> parameters, SystemBlockModel systemBlock)
        {
            string text = string.Join(Environment.NewLine,
                (parameters ?? Enumerable.Empty<KeyValuePair<string, string>>()).Select(p => p.Key + ": " + p.Value));
            int? personId = systemBlock?.PersonId ?? ProviderSetting.ApplicationContextProvider?.GetCurrentPersonId();

            using (var scope = MimerexContext.DbContextProvider.GetCurrentContext().GetScope())
            {
                scope.Connection.Execute(@"
INSERT INTO AuditLog (Created, MessageType, MessageTypeName, Parameters, PersonId, Login, ApplicationName, ComputerName, IPAddress, Organization)
VALUES (@Created, @MessageType, @MessageTypeName, @Parameters, @PersonId, @Login, @ApplicationName, @ComputerName, @IPAddress, @Organization)",
                    new
                    {
                        Created = DateTime.UtcNow,
                        MessageType = (int)messageType,
                        MessageTypeName = messageType.ToString(),
                        Parameters = text,
                        PersonId = personId == 0 ? null : personId,
                        Login = systemBlock?.CurrentUserLogin,
                        ApplicationName = systemBlock?.ApplicationName,
                        ComputerName = systemBlock?.ComputerName,
                        IPAddress = systemBlock?.IPAddress,
                        Organization = systemBlock?.Organization
                    }, scope.Transaction);
            }
        }
    }
}

/*
 * Builds the list of settings an administrator can edit on the advanced settings page, exposing
 * each one through IEditableProperty so callers read and write every value as a string. A fixed
 * table binds setting names to IPropertyRepository properties, which are validated when the class
 * is first used and then read and written by reflection. Extra names come from the
 * semicolon-separated DbProperty.AdditionalEditableProperties value and are read and written
 * straight in tProperty with Dapper. Names already in the fixed table are dropped from the extra
 * list, so a fixed setting keeps its typed conversion: ints as decimal text, bools as "1" or "0".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Mimerex.API.Common;
using Mimerex.API.Common.Repository;
using Mimerex.Context;
using Mimerex.Context.DB;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Settings
{
    public class AdvancedModel
    {
        /// <summary>
        /// Each lambda chooses the constructor overload by its IPropertyValue&lt;T&gt; type and is
        /// checked in that constructor, so a lambda that is not a readable and writable
        /// IPropertyRepository property makes the static initializer of AdvancedModel throw.
        /// </summary>
        private static readonly SystemProperty[] SystemPropertiesDefinition = new[] {
            new SystemProperty("AM.Query.PreferredProperties", p => p.AM_Query_PreferredProperties),
            new SystemProperty("AssetManagement.TransferProtocol.PageSettings", p => p.AssetManagement_TransferProtocol_PageSettings),
            new SystemProperty("AutoSubmittedEmails.Detect", p => p.AutoSubmittedEmails_Detect),
            new SystemProperty("AutoSubmittedEmails.Subjects", p => p.AutoSubmittedEmails_Subjects),
            new SystemProperty("Log.TenantDiagnosticsLog.RetentionDays", p => p.Log_TenantDiagnosticsLog_RetentionDays),
            new SystemProperty("Log.TenantSecurityChangeLog.RetentionDays", p => p.Log_TenantSecurityChangeLog_RetentionDays),
            new SystemProperty("Log.TenantSigninLog.RetentionDays", p => p.Log_TenantSigninLog_RetentionDays),
            new SystemProperty("MailerDaemons", p => p.MailerDaemons),
            new SystemProperty("ServiceDesk.Requests.AutoUpdateIntervalSeconds", p => p.ServiceDesk_Requests_AutoUpdateIntervalSeconds),
            new SystemProperty("ServiceDeskAIAssistant.CalculateVectorsHours", p => p.ServiceDeskAIAssistant_CalculateVectorsHours),
            new SystemProperty("ServiceDeskAIAssistant.CalculateVectorsMaxCount", p => p.ServiceDeskAIAssistant_CalculateVectorsMaxCount),
            new SystemProperty("ServiceDeskAIAssistant.CompareTicketCountInService", p => p.ServiceDeskAIAssistant_CompareTicketCountInService),
            new SystemProperty("ServiceDeskAIAssistant.CompareTicketCountOutsideService", p => p.ServiceDeskAIAssistant_CompareTicketCountOutsideService),
            new SystemProperty("WebApp.AttachmentBlacklist", p => p.GlobalAttachmentBlacklist),
            new SystemProperty("WebApp.AttachmentWhitelist", p => p.GlobalAttachmentWhitelist),
            new SystemProperty("WebApp.AutoLogoutMinutes", p => p.AutoLogoutMinutes),
            new SystemProperty("WebApp.CAPTCHAPrivateKey", p => p.CAPTCHAPrivateKey),
            new SystemProperty("WebApp.CAPTCHAPublicKey", p => p.CAPTCHAPublicKey),
            new SystemProperty("WebApp.MainMenuHide.KnowledgeBase", p => p.WebApp_MainMenuHide_KnowledgeBase),
            new SystemProperty("WebApp.MainMenuHide.News", p => p.WebApp_MainMenuHide_News),
            new SystemProperty("WebApp.Settings.InstallApplications.ShowAmAgentLink", p => p.WebApp_Settings_InstallApplications_ShowAmAgentLink),
            new SystemProperty("WebApp.SharepointLinksEnabled", p => p.SharepointLinksEnabled),
            new SystemProperty("WebApp.UserMenuHide.MyAsset", p => p.WebApp_UserMenuHide_MyAsset),
            new SystemProperty("WebApp.UserMenuHide.TeamManagement", p => p.WebApp_UserMenuHide_TeamManagement),
            new SystemProperty("WebApp.UserMenuHide.Settings", p => p.WebApp_UserMenuHide_Settings)
        };

        /// <summary>
        /// Built once, on first use, by a single thread, and used only to drop extra names that
        /// repeat a fixed one.
        /// </summary>
        private static readonly Lazy<HashSet<string>> SystemPropertiesNames = new Lazy<HashSet<string>>(() => SystemPropertiesDefinition.Select(prop => prop.DbName).ToHashSet(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static IEnumerable<IEditableProperty> EditableProperties
        {
            get
            {
                // Fixed settings come first, in table order, then the extra ones;
                // AdditionalEditableProperties is read again on each call of this getter.
                return SystemPropertiesDefinition.Concat<IEditableProperty>(GetDynamicPropertiesDefinition());
            }
        }

        private static IEnumerable<IEditableProperty> GetDynamicPropertiesDefinition()
        {
            // The name match is case-sensitive, and repeated extra names are not merged. For
            // example, "A.B; ;WebApp.AutoLogoutMinutes;A.B" yields "A.B" twice: the blank entry
            // and the fixed name are dropped.
            return DbProperty.AdditionalEditableProperties
                .Split(new[] { ';' }).Select(prop => prop?.Trim())
                .Where(prop => !string.IsNullOrEmpty(prop) && !SystemPropertiesNames.Value.Contains(prop))
                .Select(prop => new DynamicProperty(prop));
        }

        /// <summary>
        /// Common contract for both kinds of setting; values always pass as strings, whatever the
        /// stored type is.
        /// </summary>
        public interface IEditableProperty
        {
            string DbName { get; }
            string GetPropertyValue(IPropertyRepository propertyRepository);
            void SetPropertyValue(string value, IPropertyRepository propertyRepository);
        }

        /// <summary>
        /// Setting backed by an IPropertyRepository property; it holds only the PropertyInfo, so
        /// any repository instance can be passed to the get and set calls.
        /// </summary>
        private class SystemProperty : IEditableProperty
        {
            public string DbName { get; }
            private PropertyInfo Property { get; }

            /// <summary>
            /// Only string, int and bool settings are supported; each overload stores the same
            /// PropertyInfo, and the get and set methods branch on its type later.
            /// </summary>
            public SystemProperty(string dbName, Expression<Func<IPropertyRepository, IPropertyValue<string>>> propertyDefinition)
            {
                DbName = dbName;
                Property = GetPropertyInfo(propertyDefinition);
            }

            public SystemProperty(string dbName, Expression<Func<IPropertyRepository, IPropertyValue<int>>> propertyDefinition)
            {
                DbName = dbName;
                Property = GetPropertyInfo(propertyDefinition);
            }

            public SystemProperty(string dbName, Expression<Func<IPropertyRepository, IPropertyValue<bool>>> propertyDefinition)
            {
                DbName = dbName;
                Property = GetPropertyInfo(propertyDefinition);
            }

            /// <summary>
            /// Accepts only a lambda whose body is a direct property access, such as p =&gt;
            /// p.MailerDaemons; the property must be declared on IPropertyRepository itself and
            /// have both a getter and a setter. The value is later written through the returned
            /// IPropertyValue object, not through this setter.
            /// </summary>
            private PropertyInfo GetPropertyInfo<T>(Expression<Func<IPropertyRepository, IPropertyValue<T>>> propertyDefinition)
            {
                if (propertyDefinition.Body is not MemberExpression member)
                {
                    throw new InvalidOperationException($"Definition of {DbName} should be property.");
                }
                if (member.Member is not PropertyInfo prop || prop.DeclaringType != typeof(IPropertyRepository) || !prop.CanRead || !prop.CanWrite)
                {
                    throw new InvalidOperationException($"Definition of {DbName} should be string property declared in type IPropertyRepository with setter and getter.");
                }
                return prop;
            }

            /// <summary>
            /// Fetches the IPropertyValue object from the repository and formats its Value: an int
            /// of 30 becomes "30", and a bool true becomes "1". Any other property type returns
            /// null.
            /// </summary>
            public string GetPropertyValue(IPropertyRepository propertyRepository)
            {
                string result = null;
                if (Property.PropertyType == typeof(IPropertyValue<string>))
                {
                    result = ((IPropertyValue<string>)Property.GetValue(propertyRepository)).Value;
                }
                else if (Property.PropertyType == typeof(IPropertyValue<int>))
                {
                    result = ((IPropertyValue<int>)Property.GetValue(propertyRepository)).Value.ToString();
                }
                else if (Property.PropertyType == typeof(IPropertyValue<bool>))
                {
                    result = (((IPropertyValue<bool>)Property.GetValue(propertyRepository)).Value ? "1" : "0");
                }

                return result;
            }

            /// <summary>
            /// Inverse of GetPropertyValue. int.Parse throws on input such as "" or "abc". A bool
            /// goes through Convert.ToInt32, so "0" gives false and any other integer, such as "2",
            /// gives true. A string value, null included, is stored unchanged.
            /// </summary>
            public void SetPropertyValue(string value, IPropertyRepository propertyRepository)
            {
                if (Property.PropertyType == typeof(IPropertyValue<string>))
                {
                    ((IPropertyValue<string>)Property.GetValue(propertyRepository)).Value = value;
                    return;
                }

                if (Property.PropertyType == typeof(IPropertyValue<int>))
                {
                    ((IPropertyValue<int>)Property.GetValue(propertyRepository)).Value = int.Parse(value);
                    return;
                }

                if (Property.PropertyType == typeof(IPropertyValue<bool>))
                {
                    ((IPropertyValue<bool>)Property.GetValue(propertyRepository)).Value = Convert.ToBoolean(Convert.ToInt32(value));
                    return;
                }

                // Reached only when the property type is none of the three the constructors
                // accept.
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Setting known only by name; it ignores the repository argument and works on the
        /// tProperty table directly.
        /// </summary>
        private class DynamicProperty : IEditableProperty
        {
            public string DbName { get; }

            public DynamicProperty(string dbName)
            {
                DbName = dbName;
            }

            public string GetPropertyValue(IPropertyRepository propertyRepository)
            {
                using var scope = MimerexContext.GetConnectionScope();
                // A missing row or a NULL value both come back as an empty string; the name is
                // passed as a parameter, not spliced into the SQL.
                return scope.Connection.ExecuteScalar<string>("SELECT sPropertyValue FROM tProperty WHERE sProperty = @DbName", new { DbName }, scope.Transaction) ?? string.Empty;
            }

            public void SetPropertyValue(string value, IPropertyRepository propertyRepository)
            {
                using var scope = MimerexContext.GetConnectionScope();
                // Runs the stored procedure with @DbName and @PropertyValue inside the connection
                // scope's transaction; the value is passed unparsed.
                scope.Connection.Execute("spUpdateInsertProperty", new { DbName, PropertyValue = value }, scope.Transaction, commandType: CommandType.StoredProcedure);
            }
        }
    }
}

/*
 * Decides which properties of ticket view models are shown, based on the ticket's type, its
 * section's list of user-visible fields and the person's ticket roles. When TicketMetadataProvider
 * builds MVC metadata for a property of a class marked with TicketConditionalDisplayAttribute, it
 * stores two AdditionalValues entries. One is the control property name, which
 * DisplayConditionAsAttribute can redirect. The other is the name of the property marked
 * DisplayFieldsPropertyAttribute. ShouldDisplay later reads these entries back, loads the ticket
 * or tickets named by the container's key property, and decides per control property through a
 * switch, so the metadata it receives is expected to come from this provider.
 */
using System;
using System.Reflection;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Linq;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Metadata
{
    /// <summary>
    /// Marker checked by both CreateMetadata and ShouldDisplay; a container class without it gets
    /// no extra metadata, and all of its properties are displayed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
    sealed class TicketConditionalDisplayAttribute : Attribute
    {
        public TicketConditionalDisplayAttribute()
        {

        }
    }
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    public sealed class DisplayAlwaysAttribute : Attribute
    {
        public string PropertyName { get; set; }
    }

    /// <summary>
    /// Marks the property whose string value lists the fields to show; GetShowFields records that
    /// property's name, and ShouldDisplay reads its value from each container.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    sealed class DisplayFieldsPropertyAttribute : Attribute
    {
    }
    /// <summary>
    /// Makes a property's visibility follow the rules for another name: GetControlProperty returns
    /// PropertyName instead of the property's own name, and that name then selects the switch case
    /// in ShouldDisplay.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    sealed class DisplayConditionAsAttribute : Attribute
    {
        public string PropertyName { get; set; }
        public DisplayConditionAsAttribute(string controlProperty)
        {
            PropertyName = controlProperty;
        }
    }

    /// <summary>
    /// Adds the display-condition entries on top of the standard data-annotations metadata.
    /// </summary>
    public class TicketMetadataProvider : DataAnnotationsModelMetadataProvider
    {
        /// <summary>
        /// Keys under which CreateMetadata stores its values in ModelMetadata.AdditionalValues and
        /// ShouldDisplay reads them back.
        /// </summary>
        public class AdditionalValues
        {
            public const string ControlProperty = "controlProperty";
            public const string DisplayFieldsProperty = "displayFields";
        };
        public TicketMetadataProvider() : base()
        {
        }
        protected override ModelMetadata CreateMetadata(IEnumerable<Attribute> attributes, Type containerType, System.Func<object> modelAccessor, Type modelType, string propertyName)
        {

            ModelMetadata metadata = base.CreateMetadata(attributes.ToArray(), containerType, modelAccessor, modelType, propertyName);


            // containerType is null for a top-level model, so only properties of a marked class
            // get the extra entries.
            if (containerType != null && Attribute.IsDefined(containerType, typeof(TicketConditionalDisplayAttribute)))
            {
                // The controlProperty entry is added for every such property because ShouldDisplay
                // reads it without a ContainsKey check; displayFields is added only when the class
                // has a property marked DisplayFieldsPropertyAttribute.
                metadata.AdditionalValues.Add(AdditionalValues.ControlProperty, GetControlProperty(propertyName, attributes));
                string displayFields = GetShowFields(containerType);
                if (displayFields != null)
                {
                    metadata.AdditionalValues.Add(AdditionalValues.DisplayFieldsProperty, displayFields);
                }
                return metadata;
            }
            else
            {
                return metadata;
            }

        }
        /// <summary>
        /// Returns the PropertyName of the first DisplayConditionAsAttribute, or propertyName
        /// itself when there is none or attributes is null; e.g. a property Foo marked
        /// [DisplayConditionAs("Priority")] yields "Priority".
        /// </summary>
        public static string GetControlProperty(string propertyName, IEnumerable<Attribute> attributes)
        {
            string controlProperty = propertyName;
            if (attributes != null)
            {
                // Exact type match, and only the first match counts even though the attribute
                // allows multiple uses.
                Attribute attr = attributes.Where(a => a.GetType() == typeof(DisplayConditionAsAttribute)).FirstOrDefault();
                if (attr != null)
                {
                    controlProperty = ((DisplayConditionAsAttribute)attr).PropertyName;
                }
            }
            return controlProperty;
        }
        /// <summary>
        /// Variant for callers that hold only a type: it looks up the public property, reads its
        /// attributes including inherited ones, and defers to the overload above. It returns null
        /// if the property is missing or any step throws, e.g. for a null containerType.
        /// </summary>
        public static string GetControlProperty(string propertyName, Type containerType)
        {
            try
            {
                PropertyInfo pInfo = containerType.GetProperty(propertyName);
                if (pInfo == null)
                    return null;
                IEnumerable<Attribute> attributes = pInfo.GetCustomAttributes(true)
                                  .Where(a => a is Attribute)
                                  .Select(a => (Attribute)a);

                string controlProperty = GetControlProperty(propertyName, attributes);
                return controlProperty;
            }
            catch (Exception)
            {

                return null;
            }
        }
        /// <summary>
        /// Returns the name, not the value, of the display-fields property, or null; ShouldDisplay
        /// reads the value from each container instance.
        /// </summary>
        string GetShowFields(Type containerType)
        {
            PropertyInfo pInfo = GetPropertyWithAttribute(containerType, typeof(DisplayFieldsPropertyAttribute));
            if (pInfo == null)
            {
                return null;
            }
            return pInfo.Name;
        }
        /// <summary>
        /// View mode: edit is false.
        /// </summary>
        public static bool ShouldDisplay(ModelMetadata metadata, object container)
        {
            return ShouldDisplay(metadata, container, false);
        }
        /// <summary>
        /// Evaluates for the person on PersonPrincipal.Current.
        /// </summary>
        public static bool ShouldDisplay(ModelMetadata metadata, object container, bool edit)
        {
            return ShouldDisplay(metadata, container, PersonPrincipal.Current.LocalIdentity.Details.iPersonId, edit);
        }
        /// <summary>
        /// Returns true for a null container, an unmarked container type, or view mode on a class
        /// without a display-fields property. Otherwise it loads the ticket or tickets behind the
        /// container, and the switch below decides; edit mode adds a column check in the default
        /// case.
        /// </summary>
        public static bool ShouldDisplay(ModelMetadata metadata, object container, int personId, bool edit)
        {
            if (container == null)
            {
                return true;
            }


            Type containerType = container.GetType();
            if (!Attribute.IsDefined(containerType, typeof(TicketConditionalDisplayAttribute)))
            {
                return true;

            }

            // In view mode a class without a display-fields property shows every field; in edit
            // mode evaluation continues so the ticket type's columns can still hide fields.
            if (!metadata.AdditionalValues.ContainsKey(AdditionalValues.DisplayFieldsProperty) && !edit)
            {
                return true;
            }
            string displayFields = null;
            if (metadata.AdditionalValues.ContainsKey(AdditionalValues.DisplayFieldsProperty))
            {
                // Reads the container's current field list through the property name stored by
                // CreateMetadata; a null value falls back to the section's list below.
                displayFields = (string)containerType.GetProperty((string)metadata.AdditionalValues[AdditionalValues.DisplayFieldsProperty]).GetValue(container, null);
            }

            string controlPropertyName = (string)metadata.AdditionalValues[AdditionalValues.ControlProperty];



            // The key is the first property marked with Dapper.Contrib's KeyAttribute, falling
            // back to a property named Id.
            PropertyInfo primaryKeyProperty = GetPropertyWithAttribute(containerType, typeof(KeyAttribute));
            if (primaryKeyProperty == null)
            {
                primaryKeyProperty = containerType.GetProperty("Id");
            }
            // An int key names one ticket; a string key holds comma-separated ids, e.g. "12,15"
            // names tickets 12 and 15. Other key types leave id at -1 and the id list empty.
            int id = -1;
            string multipleId = "";
            if (primaryKeyProperty.PropertyType == typeof(int))
            {
                id = (int)primaryKeyProperty.GetValue(container, null);
            }
            if (primaryKeyProperty.PropertyType == typeof(string))
            {
                multipleId = (string)primaryKeyProperty.GetValue(container, null);
            }
            tHdTicket ticket = null;
            List<tHdTicket> ticketList = null;
            // A ticket container is used as is, but id still comes from its key property, and the
            // role checks below use that id.
            if (container is tHdTicket)
            {
                ticket = (tHdTicket)container;
            }
            else
            {
                if (primaryKeyProperty.PropertyType == typeof(int))
                {
                    ticket = tHdTicket.Get(id);
                }
                if (primaryKeyProperty.PropertyType == typeof(string))
                {
                    ticketList = new List<tHdTicket>();
                    string[] stringSeparators = new string[] { "," };
                    // Each entry goes through int.Parse, so an empty or non-numeric entry, e.g.
                    // from "12,,15", throws FormatException; ids whose ticket is not found are
                    // skipped.
                    foreach (string ticketId in multipleId.Split(stringSeparators, StringSplitOptions.None))
                    {
                        tHdTicket singleTicket = tHdTicket.Get(int.Parse(ticketId));
                        if (singleTicket != null)
                        {
                            ticketList.Add(singleTicket);
                        }
                    }
                }
            }

            // Without a ticket to judge by, the field is hidden.
            if (ticketList == null && ticket == null)
            {
                return false;
            }

            if (ticketList == null)
            {
                // The container's own list takes precedence; otherwise the ticket's section
                // supplies the fields that non-admin users see.
                if (displayFields == null)
                {
                    displayFields = ticket.Section.sHdSectionUserShowFields;
                }

                // The three role groups are checked separately, and any one of them makes the
                // person count as admin, which lifts the display-fields restriction in most cases
                // below.
                bool isOperator = tPerson.HaveTicketRole(personId, id, role: tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver);
                bool isDepartmentSolver = tPerson.HaveTicketRole(personId, id, role: tPerson.TicketRoles.SectionSolver);
                bool isDepartmentReader = tPerson.HaveTicketRole(personId, id, role: tPerson.TicketRoles.SectionReader | tPerson.TicketRoles.TicketFollower);
                bool isAdmin = isOperator || isDepartmentSolver || isDepartmentReader;

                // Most cases require the ticket type to have the matching tHdTicket column and
                // then either admin status or the field in displayFields. Some cases use another
                // name, e.g. PriorityOrder is judged by Priority and DisplayRelatedAccount by
                // RelatedAccountId.
                switch (controlPropertyName)
                {
                    // No column check: shown to admins, or to others when liHdTicketSlaId is
                    // listed.
                    case "sHdTicketSla":
                        {
                            return isAdmin || IsInDisplayFields(displayFields, "liHdTicketSlaId");
                        }
                    case "PriorityOrder":
                        {
                            return ticket.Type.HaveColumn("tHdTicket", "Priority") && (isAdmin || IsInDisplayFields(displayFields, "Priority"));
                        }
                    case "Priority":
                        {
                            return ticket.Type.HaveColumn("tHdTicket", "Priority") && (isAdmin || IsInDisplayFields(displayFields, "Priority"));
                        }
                    // Admins only, whatever displayFields lists.
                    case "NextAction":
                        {
                            return isAdmin;
                        }

                    // Admins only, and only when the ticket type has the column; displayFields is
                    // not consulted.
                    case "iHdTicketSolverOrder":
                        {
                            bool hasColumn = ticket.Type.HaveColumn("tHdTicket", "iHdTicketSolverOrder");

                            return isAdmin && hasColumn;
                        }
                    case "RelatedAccount":
                        {
                            return ticket.Type.HaveColumn("tHdTicket", "RelatedAccountId") && (isAdmin || IsInDisplayFields(displayFields, "RelatedAccountId"));
                        }
                    // Unlike RelatedAccount, no column check is made, so listing RelatedAccountId
                    // is enough for non-admins.
                    case "DisplayRelatedAccount":
                        {
                            return isAdmin || IsInDisplayFields(displayFields, "RelatedAccountId");
                        }
                    case "sHdTicketGroup":
                        {
                            return ticket.Type.HaveColumn("tHdTicket", "sHdTicketGroup") && (isAdmin || IsInDisplayFields(displayFields, "sHdTicketGroup"));
                        }
                    case "sHdTicketDeviceCode":
                        {
                            return ticket.Type.HaveColumn("tHdTicket", "sHdTicketDeviceCode") && (isAdmin || IsInDisplayFields(displayFields, "sHdTicketDeviceCode"));
                        }
                    case "Impact":
                        {
                            return ticket.Type.HaveColumn("tHdTicket", "Impact") && (isAdmin || IsInDisplayFields(displayFields, "Impact"));
                        }
                    case "Urgency":
                        {
                            return ticket.Type.HaveColumn("tHdTicket", "Urgency") && (isAdmin || IsInDisplayFields(displayFields, "Urgency"));

                        }
                    case "InternalTarget":
                        {

                            bool hasColumn = ticket.Type.HaveColumn("tHdTicket", "InternalTarget");

                            return isAdmin && hasColumn;
                        }


                    // Shares the InternalTarget column check.
                    case "InternalTargetSummary":
                        {
                            bool hasColumn = ticket.Type.HaveColumn("tHdTicket", "InternalTarget");

                            return isAdmin && hasColumn;
                        }

                    // A property without a case is always shown in view mode; in edit mode the
                    // ticket type needs a tHdTicket column named like the control property.
                    default:
                        {
                            return !edit || ticket.Type.HaveColumn("tHdTicket", controlPropertyName);
                        }
                }
            }
            else
            {
                if (displayFields == null)
                {
                    // Joins every ticket's section list with commas, so a field listed by any one
                    // section counts as listed, e.g. sections listing "thdticket.Impact" and
                    // "thdticket.Urgency" make both count.
                    displayFields = string.Join(",", ticketList.Select(t => t.Section.sHdSectionUserShowFields));
                }

                // Roles must hold for every ticket; Enumerable.All returns true for an empty list,
                // so when no listed ticket was found, every role and column check passes.
                bool isOperator = ticketList.All(singleTicket => tPerson.HaveTicketRole(personId, singleTicket.iHdTicketId, role: tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver));
                bool isDepartmentSolver = ticketList.All(singleTicket => tPerson.HaveTicketRole(personId, singleTicket.iHdTicketId, role: tPerson.TicketRoles.SectionSolver));
                bool isDepartmentReader = ticketList.All(singleTicket => tPerson.HaveTicketRole(personId, singleTicket.iHdTicketId, role: tPerson.TicketRoles.SectionReader | tPerson.TicketRoles.TicketFollower));
                bool isAdmin = isOperator || isDepartmentSolver || isDepartmentReader;

                // Same rules as the single-ticket switch, with each column check required to hold
                // for all tickets.
                switch (controlPropertyName)
                {
                    case "sHdTicketSla":
                        {
                            return isAdmin || IsInDisplayFields(displayFields, "liHdTicketSlaId");
                        }
                    case "PriorityOrder":
                        {
                            return ticketList.All(singleTicket => singleTicket.Type.HaveColumn("tHdTicket", "Priority")) && (isAdmin || IsInDisplayFields(displayFields, "Priority"));
                        }
                    case "Priority":
                        {
                            return ticketList.All(singleTicket => singleTicket.Type.HaveColumn("tHdTicket", "Priority")) && (isAdmin || IsInDisplayFields(displayFields, "Priority"));
                        }
                    case "NextAction":
                        {
                            return isAdmin;
                        }
                    case "iHdTicketSolverOrder":
                        {
                            bool hasColumn = ticketList.All(singleTicket => singleTicket.Type.HaveColumn("tHdTicket", "iHdTicketSolverOrder"));

                            return isAdmin && hasColumn;
                        }
                    case "RelatedAccount":
                        {
                            return ticketList.All(singleTicket => singleTicket.Type.HaveColumn("tHdTicket", "RelatedAccountId")) && (isAdmin || IsInDisplayFields(displayFields, "RelatedAccountId"));
                        }
                    case "DisplayRelatedAccount":
                        {
                            return isAdmin || IsInDisplayFields(displayFields, "RelatedAccountId");
                        }
                    case "sHdTicketGroup":
                        {
                            return ticketList.All(singleTicket => singleTicket.Type.HaveColumn("tHdTicket", "sHdTicketGroup")) && (isAdmin || IsInDisplayFields(displayFields, "sHdTicketGroup"));
                        }
                    case "sHdTicketDeviceCode":
                        {
                            return ticketList.All(singleTicket => singleTicket.Type.HaveColumn("tHdTicket", "sHdTicketDeviceCode")) && (isAdmin || IsInDisplayFields(displayFields, "sHdTicketDeviceCode"));
                        }
                    case "Impact":
                        {
                            return ticketList.All(singleTicket => singleTicket.Type.HaveColumn("tHdTicket", "Impact")) && (isAdmin || IsInDisplayFields(displayFields, "Impact"));
                        }
                    case "Urgency":
                        {
                            return ticketList.All(singleTicket => singleTicket.Type.HaveColumn("tHdTicket", "Urgency")) && (isAdmin || IsInDisplayFields(displayFields, "Urgency"));

                        }
                    case "InternalTarget":
                        {
                            bool hasColumn = ticketList.All(singleTicket => singleTicket.Type.HaveColumn("tHdTicket", "InternalTarget"));

                            return isAdmin && hasColumn;
                        }


                    case "InternalTargetSummary":
                        {
                            bool hasColumn = ticketList.All(singleTicket => singleTicket.Type.HaveColumn("tHdTicket", "InternalTarget"));

                            return isAdmin && hasColumn;
                        }

                    default:
                        {
                            return !edit || ticketList.All(singleTicket => singleTicket.Type.HaveColumn("tHdTicket", controlPropertyName));
                        }
                }
            }
        }

        /// <summary>
        /// Prefixes the field with "thdticket." and then does a case-insensitive substring search,
        /// so "Priority" matches the list "tHdTicket.Priority,tHdTicket.Impact". Matching is by
        /// substring, not by whole entry, and a null or empty list matches nothing.
        /// </summary>
        private static bool IsInDisplayFields(string displayFields, String field)
        {
            if (!field.StartsWith("thdticket."))
            {
                field = "thdticket." + field;
            }
            if (string.IsNullOrEmpty(displayFields))
            {
                return false;
            }
            else
            {
                return displayFields.IndexOf(field, StringComparison.CurrentCultureIgnoreCase) != -1;
            }

        }
        /// <summary>
        /// Returns the first public property carrying attributeType, counting attributes inherited
        /// from overridden members, or null; when several properties carry it, which one is
        /// returned depends on reflection order.
        /// </summary>
        static PropertyInfo GetPropertyWithAttribute(Type type, Type attributeType)
        {
            PropertyInfo[] infos = type.GetProperties();
            return infos.Where(prop => Attribute.IsDefined(prop, attributeType)).FirstOrDefault();
        }
    }
}

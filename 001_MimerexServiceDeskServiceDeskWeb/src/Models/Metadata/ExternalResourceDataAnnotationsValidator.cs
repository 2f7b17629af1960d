/*
 * Gives data-annotation validators a default localized message source. The constructor writes onto
 * the attribute itself: an attribute with no resource type gets the static ResourceType, and one
 * with no resource key gets the name ResourceNameFunc returns for it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Metadata
{
    public class ExternalResourceDataAnnotationsValidator : DataAnnotationsModelValidator<ValidationAttribute>
    {
        public static Type ResourceType { get; set; }
        /// <summary>
        /// Default key: RequiredAttribute maps to FillInThisField, StringLengthAttribute to
        /// StringMaxLength, and any other attribute to its own type name, e.g. RangeAttribute.
        /// </summary>
        private static Func<ValidationAttribute, string> _resourceNameFunc = attr => attr is RequiredAttribute ? "FillInThisField" : attr is StringLengthAttribute ? "StringMaxLength" : attr.GetType().Name;
        public static Func<ValidationAttribute, string> ResourceNameFunc { get => _resourceNameFunc; set => _resourceNameFunc = value; }

        public ExternalResourceDataAnnotationsValidator(ModelMetadata metadata, ControllerContext context, ValidationAttribute attribute) : base(metadata, context, attribute)
        {
            if (Attribute.ErrorMessageResourceType == null)
            {
                Attribute.ErrorMessageResourceType = ResourceType;
            }
            if (Attribute.ErrorMessageResourceName == null)
            {
                Attribute.ErrorMessageResourceName = ResourceNameFunc(attribute);
            }
        }
    }
}

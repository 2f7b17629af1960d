using System.ComponentModel;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    /// <summary>
    /// Default model binder that trims leading and trailing white space from bound string properties,
    /// except those marked [NoTrim] (passwords keep their spaces).
    /// </summary>
    public class TrimModelBinder : DefaultModelBinder
    {
        protected override void SetProperty(ControllerContext controllerContext, ModelBindingContext bindingContext, PropertyDescriptor propertyDescriptor, object value)
        {
            if (value is string text && propertyDescriptor.Attributes[typeof(NoTrimAttribute)] == null)
            {
                value = text.Trim();
            }
            base.SetProperty(controllerContext, bindingContext, propertyDescriptor, value);
        }
    }
}

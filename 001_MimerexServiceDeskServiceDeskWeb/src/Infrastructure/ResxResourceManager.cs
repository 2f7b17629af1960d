/*
 * Loads strings from loose .resx files. The constructor re-runs base initialisation to use
 * ResXResourceSet, and the file-name override swaps the extension. GetCurrentCultureString returns
 * "" on any failure.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    /// <summary>
    /// Resource manager that reads resources from .resx files in a directory.
    /// </summary>
    public class ResxResourceManager : ResourceManager
    {
        public ResxResourceManager(string baseName, string resourceDir)
        {
            var constructorArgTypes = new Type[] { typeof(String), typeof(String), typeof(Type) };

            var constructorArgValues = new Object[] { baseName, resourceDir, typeof(ResXResourceSet) };

            // The parameterless base constructor has already run. Invoking the non-public (string,
            // string, Type) base constructor on this same instance then sets the base name, the
            // directory and ResXResourceSet as the set type.
            GetType()
                .BaseType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, constructorArgTypes, null)
                .Invoke(this, constructorArgValues);
        }

        protected override String GetResourceFileName(CultureInfo culture)
        {
            // For example, "Strings.fr-FR.resources" becomes "Strings.fr-FR.resx".
            return base.GetResourceFileName(culture).Replace(".resources", ".resx");
        }


        public string GetCurrentCultureString(string name, CultureInfo cultureInfo = null)
        {
            try
            {
                // The person's culture is built even when cultureInfo is passed, so a missing
                // person or an invalid locale id returns "" either way.
                var cultureInfoCurrentPerson = new CultureInfo(PersonPrincipal.Current.LocalIdentity.Details.LocaleId());
                return this.GetString(name, cultureInfo ?? cultureInfoCurrentPerson);
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}

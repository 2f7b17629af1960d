/*
 * Declares storage of custom theme properties. Get and Delete take no arguments, while Update and
 * Insert each take one CustomThemeEditItem.
 */
using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common
{
    public interface ICustomThemeRepository
    {
        void Delete();

        IEnumerable<CustomThemeProperty> Get();

        void Update(CustomThemeEditItem property);

        void Insert(CustomThemeEditItem property);
    }
}

/*
 * Backs the advanced settings page with a grid, and the add/edit form for a single advanced
 * setting. The form's constructor reads the current value of every editable property through the
 * repository and serializes the list as a JSON array of name/value pairs, so the page has all
 * values at once. GetProperties builds the property drop-down, sorted by database name, with the
 * given name marked selected.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Settings;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Settings
{
    public class AdvancedViewModel
    {
        public AdvancedViewModel()
        {
            Grid = new AdvancedGrid();
        }


        public AdvancedGrid Grid { get; set; }
    }

    public class AddAdvancedSettingViewModel
    {
        #region public methods

        /// <summary>
        /// Leaves Name, Value and JsonValues null.
        /// </summary>
        public AddAdvancedSettingViewModel()
        {

        }


        /// <summary>
        /// Json.NET writes each entry as an object with Name and Value members, so two properties
        /// give an array of two such objects.
        /// </summary>
        public struct PropertyJsonHelper
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }


        public AddAdvancedSettingViewModel(API.Common.Repository.IPropertyRepository propertyRepository, string propertyName=null)
        {
            // A null propertyName leaves Name null, and that null can later be passed to
            // GetProperties as the selected name.
            Name = propertyName;

            List<PropertyJsonHelper> properties = new List<PropertyJsonHelper>();

            foreach(AdvancedModel.IEditableProperty p in AdvancedModel.EditableProperties)
            {
                properties.Add(new PropertyJsonHelper() { Name = p.DbName, Value = p.GetPropertyValue(propertyRepository) });
            }

            JsonValues = Newtonsoft.Json.JsonConvert.SerializeObject(properties);
        }

        public IEnumerable<System.Web.Mvc.SelectListItem> GetProperties(string selected)
        {
            List<System.Web.Mvc.SelectListItem> result = new List<System.Web.Mvc.SelectListItem>();

            // Selection uses case-sensitive string equality, so "Foo" does not select "foo". Text
            // and Value are both the database name.
            result.AddRange(AdvancedModel.EditableProperties.OrderBy(prop => prop.DbName).Select(o => new System.Web.Mvc.SelectListItem() { Selected = o.DbName == selected, Value =  o.DbName, Text = o.DbName }));

            return result;
        }

        #endregion

        #region properties

        public string Name { get; set; }

        public string Value { get; set; }

        public string JsonValues { get; set; }

        #endregion
    }
}

/*
 * SuggestFormFieldModel pairs the text value passed to its constructor with an Id that stays 0
 * until set. FormFieldSuggestQuery adds the form field type to SuggestQueryModel.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses
{
    public class SuggestFormFieldModel
    {
        public SuggestFormFieldModel(string name)
        {
            txtValue = name;
        }

        public string txtValue { get; set; }

        public int Id { get; set; }
    }

    public class FormFieldSuggestQuery : SuggestQueryModel
    {
        public PropertyFieldType FormFieldType { get; set; }
    }
}

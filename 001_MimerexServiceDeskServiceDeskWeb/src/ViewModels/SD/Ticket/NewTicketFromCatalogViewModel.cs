/*
 * Extends the new-ticket view model with shared person data, FAQ data and restricted object class
 * ids. Its nested AutoMapper profile maps this model onto a tHdTicket by matching member names.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using AutoMapper;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket
{
    public class NewTicketFromCatalogViewModel : NewTicketViewModel
    {
        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<NewTicketFromCatalogViewModel, tHdTicket>();
            }
        }

        public SharedPersonModel SharedPerson { get; set; }
        public FAQModelWrapper FAQModelWrapper { get; set; }
        public string ObjectRestrictedClassIds { get; set; }
    }
}

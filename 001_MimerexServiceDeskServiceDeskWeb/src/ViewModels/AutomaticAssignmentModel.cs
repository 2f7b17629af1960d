/*
 * Holds a single filter string posted for automatic license assignment; it has no behavior of its
 * own.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using AutoMapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class AutomaticAssignmentModel
    {
        public string Filter { get; set; }
    }
}

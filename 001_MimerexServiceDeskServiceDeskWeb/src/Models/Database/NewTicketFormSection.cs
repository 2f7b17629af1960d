/*
 * Maps a section row of the new-ticket form and converts it to and from the editor's SectionModel.
 * Columns, StaticColumns and TextBlocks are held only in memory. LoadSections hands the request to
 * a section form service that each instance creates for itself.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using AutoMapper;
using Dapper.Contrib.Extensions;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.NewTicketFormSection")]
	public class NewTicketFormSection
	{
		private INewTicketSectionFormService sectionFormService = new NewTicketSectionFormService();

		
		/// <summary>
		/// [Ignore] keeps these members out of Dapper.Contrib inserts and updates. The lists start
		/// empty, so callers can add items without checking for null.
		/// </summary>
		[Ignore]
		public List<NewTicketFormColumn> Columns { get; set; } = new List<NewTicketFormColumn>();
		
		[Ignore]
		public bool StaticColumns { get; set; }
		
		[Ignore]
		public List<TextBlockModel> TextBlocks { get; set; } = new List<TextBlockModel>();


		public IEnumerable<NewTicketFormSection> LoadSections(int sectionId, int localeId)
		{
			return sectionFormService.GetFormSections(sectionId, localeId);
		}
		
		public virtual bool Expand { get; set; }
		
		[Key]
		public virtual int id { get; set; }
		
		public virtual string Name { get; set; }
		
		public virtual int Order { get; set; }
		
		public virtual int SectionId { get; set; }
		
		private class AutoMapperProfile : Profile
		{
			public AutoMapperProfile()
			{
				// Title and Name are the only members whose names differ between the two types, so
				// they are mapped explicitly in each direction. AutoMapper matches the other
				// members by name.
				CreateMap<SectionModel, NewTicketFormSection>()
					.ForMember(dest => dest.Name,
						opt => opt.MapFrom(src => src.Title)
					);
				CreateMap<NewTicketFormSection, SectionModel>()
					.ForMember(dest => dest.Title,
						opt => opt.MapFrom(src => src.Name)
					);
			}
		}			
	}
}

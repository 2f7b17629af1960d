/*
 * Data models for the ticket form editor. Sections, text blocks and columns all derive from
 * ItemModel, so one FormItems list can hold them together with a shared order, title and id. Small
 * AutoMapper profiles fill section and text block models from stored form rows.
 * SectionFormEditorModel gathers everything the editor view needs and creates its own services and
 * mapper when it is constructed.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tblDict;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using Mimerex.API.Common.Model.Database;
using AutoMapper;
using System.Collections.Generic;
using Mimerex.API.Common.Model;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor
{
	public class ItemModel
	{
		public int Order { get; set; }
		public string Title { get; set; }
		public int Id { get; set; }
	}

	public class SectionModel : ItemModel
	{
		private class AutoMapperProfile : Profile
		{
			public AutoMapperProfile()
			{
				// Name maps to Title; the other members map by matching names.
				CreateMap<NewTicketFormSection, SectionModel>()
					.ForMember(dest => dest.Title, opt => opt.MapFrom(src => src.Name));
			}
		}

		public bool Expand { get; set; }

		public int SectionId { get; set; }

		public List<SectionFormSectionMapping> AnotherSectionOccurrences { get; set; }
		
		public override string ToString() => Title;
	}

    public class TextBlockModel : ItemModel
    {
	    private class AutoMapperProfile : Profile
	    {
		    public AutoMapperProfile()
		    {
			    // ReverseMap also lets a TextBlockModel be mapped back to a stored text block.
			    CreateMap<NewTicketFormTextBlock, TextBlockModel>().ReverseMap();
		    }
	    }

        public string TextHtml { get; set; }

        public int SectionId { get; set; }

		public System.Guid IntextImagesUniqueUploadId { get; set; }

		/// <summary>
		/// Converts the HTML body to plain text through HtmlTextModel.
		/// </summary>
		public string GetPlainText() => new HtmlTextModel(TextHtml, null).Plaintext;
    }

    public class SectionFormSectionMapping
    {
	    public SectionFormSectionMapping()
	    {
	    }

	    public SectionFormSectionMapping(int id, int sectionId)
	    {
		    FormSectionId = id;
		    SectionId = sectionId;
	    }

	    public int FormSectionId { get; set; }

	    public int SectionId { get; set; }
    }

	public class SectionFormEditorModel
	{
		/// <summary>
		/// Each editor model instance creates its own service objects and a mapper from the shared
		/// AutoMapper configuration.
		/// </summary>
		INewTicketSectionFormService sectionFormService = new NewTicketSectionFormService();
		IProcessesService processesService = new ProcessesService();
		IProcessService processService = new ProcessService();
		ICustomColumnsService customColumnsService = new CustomColumnsService();
		IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();

		public bool Popup { get; set; }

		public int SectionId { get; set; }

		public bool CustomUrlEnabled { get; set; } = true;

		public string CustomUrl { get; set; }

		public string SectionName { get; set; }

		public bool CustomFormMultiEdit { get; set; }

		public string SectionIds { get; set; }

		public List<ItemModel> FormItems { get; set; }

		public List<ColumnModel> ShowedColumns { get; set; }

		public List<ColumnModel> AvaliableColumns { get; set; }

		/// <summary>
		/// Computed on every read, passing SectionIds as well, so multi-edit gets variables for all
		/// the listed sections.
		/// </summary>
		public List<NestedDropdownListItem> Variables => new MessageTemplateVariableHelper().Get(SectionId, SectionIds, MessageTemplateVariableHelper.MessageTemplateEventType.TicketName);

		public string RequestNameTemplate { get; set; }

		public List<int> ObjectClasses { get; set; }

		public bool MultiEditRequestNameEnabled { get; set; }

		public bool MultiEditObjectEnabled { get; set; }

		/// <summary>
		/// Any non-empty SectionIds string puts the editor in multi-edit mode.
		/// </summary>
		public bool IsMultiEdit => !string.IsNullOrEmpty(SectionIds);

		public int TypeId { get; set; }

		public int? DefaultTicketTemplateId { get; set; }

		/// <summary>
		/// The lists start empty rather than null, so views can enumerate them right away.
		/// </summary>
		public SectionFormEditorModel()
		{
			ShowedColumns = new List<ColumnModel>();
			AvaliableColumns = new List<ColumnModel>();
			FormItems = new List<ItemModel>();
		}
	}
}

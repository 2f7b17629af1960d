/*
 * Maps a text block row of the new-ticket form. Load fetches a section's blocks through a
 * repository that each instance creates. EditFormTextBlock adds an upload id on top of the mapped
 * columns.
 */
using System;
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;
using AutoMapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.NewTicketFormTextBlock")]
	public class NewTicketFormTextBlock
	{
		private Repository.SD.INewTicketFormTextBlockRepository textBlockRepository = new Repository.SD.Implementation.NewTicketFormTextBlockRepository();
	
		/// <summary>
		/// Returns editor TextBlockModel objects, not rows of this type.
		/// </summary>
		public IEnumerable<TextBlockModel> Load(int sectionId)
		{
			return textBlockRepository.GetBySectionId(sectionId);
		}

		
		[Key]
		public virtual int id { get; set; }
		
		public virtual int Order { get; set; }
		
		public virtual int SectionId { get; set; }
		
		public virtual string TextHtml { get; set; }	
	}
	
	public class EditFormTextBlock : NewTicketFormTextBlock
	{
		public Guid UniqueUploadId { get; set; }
	}
}

/*
 * Registers AutoMapper maps for admin models. SccmConnection maps one way to SccmConnectionModel,
 * while document folders and folder rights map both ways through ReverseMap.
 */
using AutoMapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	public class WAModelsAutoMapperProfile : Profile
		{
		public WAModelsAutoMapperProfile()
		{
			CreateMap<SccmConnection, SccmConnectionModel>();

			CreateMap<DocumentFolder, EditDocumentFolderViewModel>().ReverseMap();
			CreateMap<DocumentFolderRight, EditDocumentFolderRightViewModel>().ReverseMap();
		}
	}
}

/*
 * Carries the form for one SCCM connection record, covering URL, credentials, client and token
 * settings and a connection string. AutoMapper copies it to and from SccmConnection by matching
 * property names. New instances start with SccmConnectionKindId 1.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using AutoMapper;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.SettingsAM
{
	public class EditSccmConnectionViewModel
	{
		#region properties

		/// <summary>
		/// Id is nullable and maps to and from SccmConnection.Id.
		/// </summary>
		public int? Id { get; set; }

		public int SccmConnectionKindId { get; set; }

		public string Url { get; set; }

		public string Username { get; set; }

		[NoTrim]
		public string Password { get; set; }

		public string ClientId { get; set; }

		public string TokenEndpoint { get; set; }

		public string ApplicationUri { get; set; }

		public string ConnectionString { get; set; }

		#endregion

		#region public methods

		public EditSccmConnectionViewModel()
		{
			SccmConnectionKindId = 1;
		}

		#endregion

		#region AutoMapper

		private class AutoMapperProfile : Profile
		{
			public AutoMapperProfile()
			{
				// ReverseMap adds the SccmConnection to view model direction, so one line covers
				// loading and saving.
				CreateMap<EditSccmConnectionViewModel, SccmConnection>().ReverseMap();
			}
		}
		#endregion
	}
}

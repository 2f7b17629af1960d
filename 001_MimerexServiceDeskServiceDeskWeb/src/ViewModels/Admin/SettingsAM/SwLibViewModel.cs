/*
 * Carries the software-library settings form, covering update kind, load path, contact and
 * anonymity options, check interval and unknown-software handling. GetFromViewModel turns the form
 * into a SwLibModel through the shared AutoMapper configuration. Members with matching names are
 * copied, and the profile also maps in the reverse direction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;
using AutoMapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.SettingsAM
{
    public class SwLibViewModel
    {
        #region properties

        public SwLibModel.UpdateKind UpdateKindId { get; set; }

        public string LoadFromPath { get; set; }

        public bool EvalAllDetAfterDownload { get; set; }

        public string SendContactEmail { get; set; }

        public bool SendAnonymously { get; set; }

        public int? CheckNewLibDays { get; set; }

        public bool SearchUnknownSW { get; set; }

        public bool SendAddUnknownReq { get; set; }


        public bool DownloadLib { get; set; }

        #endregion

        #region public methods

        /// <summary>
        /// A new mapper is created from the shared configuration on each call. The result is a new
        /// SwLibModel filled from this instance's same-named properties.
        /// </summary>
        public SwLibModel GetFromViewModel()
        {
            var mapper = AutoMapperConfig.Configuration.CreateMapper();
            var swLibModel = mapper.Map<SwLibModel>(this);
            return swLibModel;
        }

        #endregion

        #region AutoMapper

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                // This map has no custom member rules, so any property without a same-named
                // counterpart is not copied.
                CreateMap<SwLibViewModel, SwLibModel>().ReverseMap();
            }
        }
        #endregion


    }
}

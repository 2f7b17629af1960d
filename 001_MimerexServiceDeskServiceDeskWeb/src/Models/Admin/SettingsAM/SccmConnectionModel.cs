/*
 * Extends the SccmConnection entity with page operations: loading a connection by id into an edit
 * view model, saving one back, and deleting one, all through SccmConnectionService, with
 * AutoMapper converting between the two shapes. Each instance creates its own mapper and service.
 */
using AutoMapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.SettingsAM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM
{
    public class SccmConnectionModel : SccmConnection
    {
        /// <summary>
        /// The numeric values are compared with EditSccmConnectionViewModel.SccmConnectionKindId.
        /// </summary>
        public enum SccmConnectionKind
        {
            AdminService = 1,
            Database = 2
        }

        private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();
        private ISccmConnectionService sccmConnectionService = new SccmConnectionService();

        /// <summary>
        /// Uses none of this instance's own fields; it loads the stored connection by id and maps
        /// it.
        /// </summary>
        public EditSccmConnectionViewModel ToEditSccmConnectionViewModel(int sccmConnId)
        {
            SccmConnectionModel model = sccmConnectionService.GetById(sccmConnId);
            return mapper.Map<EditSccmConnectionViewModel>(model);
        }

        public void CreateOrUpdate(EditSccmConnectionViewModel model)
        {
            // Only the fields of the chosen kind are kept. Any id other than 1, including 2 or an
            // unknown value, is treated as Database and clears every AdminService field.
            if (model.SccmConnectionKindId == (int)SccmConnectionModel.SccmConnectionKind.AdminService)
            {
                model.ConnectionString = null;
            }
            else
            {
                model.Url = null;
                model.Username = null;
                model.Password = null;
                model.ClientId = null;
                model.TokenEndpoint = null;
                model.ApplicationUri = null;
            }

            var sccmConnection = mapper.Map<SccmConnection>(model);
            sccmConnectionService.UpdateOrCreate(sccmConnection);
            // Copies the entity's id after UpdateOrCreate back to the view model, so the caller
            // sees the id of the saved row.
            model.Id = sccmConnection.id;
        }

        public void Delete(int id)
        {
            sccmConnectionService.Delete(id);
        }
    }
}

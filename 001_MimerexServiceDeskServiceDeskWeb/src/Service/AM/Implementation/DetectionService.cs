/*
 * Reads and saves agent detection settings that are split between DbProperty values and the
 * detection repository. GetDetectionSettings loads the repository model and then overwrites its
 * auth code and new-computer flag with the DbProperty values. UploadDetectionSettings writes those
 * two values back to DbProperty and the single-detection restriction to the repository inside one
 * transaction. It stores the rest of the model only when SaaS_HideSettings is false.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.API.Common;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
	public class DetectionService : IDetectionService
	{
		public IDetectionRepository detectionRepository = new DetectionRepository();

		public DetectionModel GetDetectionSettings()
		{
			var model = this.detectionRepository.GetDetectionSettings();
			model.AgentAuthCode = DbProperty.AssetManagement_WebServiceAgentAuthCode;
            model.CreateNewComputers = DbProperty.AssetManagement_Agent_CreateNewComputers;
            return model;
		}

		public void UploadDetectionSettings(DetectionModel model)
		{
			using (ScopeInfo sc = ConnectionScope.Get())
			{
				sc.BeginTransaction();
				DbProperty.AssetManagement_WebServiceAgentAuthCode = model.AgentAuthCode;
                DbProperty.AssetManagement_Agent_CreateNewComputers = model.CreateNewComputers;
                this.detectionRepository.UpdateDetectionCountRestrictionSettings(model.KeepOnlyOneDetection);

				if (!DbProperty.SaaS_HideSettings)
				{
					this.detectionRepository.UploadDetectionSettings(model);
				}
				sc.CommitTransaction();
			}
		}

	}
}

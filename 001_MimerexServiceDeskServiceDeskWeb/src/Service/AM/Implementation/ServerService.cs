/*
 * Loads and saves software-library update settings, turning the stored fields into a single update
 * kind for the UI and back.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
	public class ServerService : IServerService
	{
		public IServerRepository serverRepository = new ServerRepository();

		public SwLibModel GetSwLibSetting()
		{
			var model = this.serverRepository.GetSwLibSetting();
			// The kind is inferred from which field is set, with CheckNewLibDays taking
			// precedence: if both it and LoadFromPath are set, the kind is Internet.
			if (model.CheckNewLibDays != null)
			{
				model.UpdateKindId = SwLibModel.UpdateKind.Internet;
			}
			else if (!string.IsNullOrEmpty(model.LoadFromPath))
			{
				model.UpdateKindId = SwLibModel.UpdateKind.File;
			}
			else
			{
				model.UpdateKindId = SwLibModel.UpdateKind.None;
			}
			return model;
		}

		public void UploadSwLibSettings(SwLibModel model)
		{
			// Fields that do not belong to the chosen kind are cleared so a later GetSwLibSetting
			// infers the same kind. Internet keeps CheckNewLibDays, File keeps LoadFromPath, and
			// None clears both.
			switch (model.UpdateKindId)
			{
				case SwLibModel.UpdateKind.Internet:
					model.DownloadLib = true;
					model.LoadFromPath = null;
					break;

				case SwLibModel.UpdateKind.File:
					model.DownloadLib = true;
					model.CheckNewLibDays = null;
					break;

				case SwLibModel.UpdateKind.None:
				default:
					model.DownloadLib = false;
					model.LoadFromPath = null;
					model.CheckNewLibDays = null;
					model.EvalAllDetAfterDownload = false;
					break;
			}

			if (model.SendAnonymously)
				model.SendContactEmail = null;

			this.serverRepository.UploadSwLibSettings(model);
		}
	}
}

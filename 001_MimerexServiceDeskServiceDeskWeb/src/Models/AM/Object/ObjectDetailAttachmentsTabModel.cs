using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Login;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
	/// <summary>
	/// Attachments tab together with the current user's edit rights on the object and document
	/// folders.
	/// </summary>
	public class ObjectDetailAttachmentsTabModel : ObjectDetailBaseTabModel
	{
		public const string TabName = "attachments";

		public ObjectAttachmentsGrid Grid
		{
			get;
			set;
		}

		public bool HasObjectChangePermission
		{
			get;
			set;
		}

		public bool HasAnyDocumentFolderChangePermission
		{
			get;
			set;
		}

		public AttachmentsModel Attachments
		{
			get;
			set;
		}

		public ObjectDetailAttachmentsTabModel(int objectId) : base(objectId)
		{
			base.Path = "~/Views/AM/Object/Detail/_Attachments.cshtml";
			this.Grid = new ObjectAttachmentsGrid(objectId);
			this.HasObjectChangePermission = Mimerex.API.AM.ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, objectId, Mimerex.API.AM.Model.ObjectRight.Right.Edit);
			// Set from read access on any document folder, despite the property name.
			this.HasAnyDocumentFolderChangePermission = AMDocumentsController.UserCanReadAnyDocumentFolder();
			this.Attachments = new AttachmentsModel();
        }
	}
}

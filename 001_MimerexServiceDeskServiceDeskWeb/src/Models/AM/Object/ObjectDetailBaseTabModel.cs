/*
 * Base for the object detail tab models. Its constructor loads the object's summary (ObjectInfo)
 * through the object service, so each derived tab carries the name, the class and the system,
 * trash and template flags before it sets its own view path and grid.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
	public class ObjectDetailBaseTabModel : DetailBaseTabDetailModel
	{
		public ObjectInfo Info
		{
			get;
			set;
		}

		/// <summary>
		/// Field initializers run before the constructor body, so the service is ready when Info is
		/// loaded.
		/// </summary>
		private IObjectService objectService = new ObjectService();

		public ObjectDetailBaseTabModel(int objectId)
		{
			this.Info = objectService.GetObjectDetailInfo(objectId);
		}
	}
	public class ObjectInfo
	{
		public int ObjectId
		{
			get;
			set;
		}

		public string ObjectName
		{
			get;
			set;
		}

		public string ClassName
		{
			get;
			set;
		}

		public bool IsSystem
		{
			get;
			set;
		}

		public bool IsInTrash
		{
			get;
			set;
		}

		public bool IsTemplate
		{
			get;
			set;
		}

		public int ClassId
		{
			get;
			set;
		}

		public int? ParentObjectId
		{
			get;
			set;
		}
	}
}

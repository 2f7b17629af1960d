/*
 * Model for the diary tab. It sets the diary partial view path and creates the diary grid for the
 * object, after the base class loads its info.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
	public class ObjectDetailDiaryTabModel : ObjectDetailBaseTabModel
	{
		public const string TabName = "diary";

		public ObjectDiaryGrid Grid
		{
			get;
			set;
		}

		public ObjectDetailDiaryTabModel(int objectId) : base(objectId)
		{
			base.Path = "~/Views/AM/Object/Detail/_Diary.cshtml";
			this.Grid = new ObjectDiaryGrid(objectId);
		}
	}
}

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	/// <summary>
	/// Represents empty model for popup for editing items.
	/// </summary>
	public class PopupEmptyModel
	{
		/// <summary>
		/// Gets or sets the page.
		/// </summary>
		public string Page { get; set; }

		/// <summary>
		/// Gets or sets dataSource for widget - Asset, Person or Department.
		/// </summary>
		public string SuggestFieldType { get; set; }

		/// <summary>
		/// Gets or sets ID of item to edit.
		/// </summary>
		public int Id { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether gets or sets should refresh all rows.
		/// </summary>
		public bool RefreshAllRows { get; set; }
	}
}

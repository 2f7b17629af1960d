namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	/// <summary>
	/// Represents the selector of list of values widget.
	/// </summary>
	public class DropDownList
	{
		/// <summary>Initializes a new instance of the <see cref="DropDownList"/> class.</summary>
		public DropDownList()
		{
		}
	}
}

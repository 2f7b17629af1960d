namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	/// <summary>
	/// Represents the WebApp's checkbox list widget.
	/// </summary>
	public class CheckBoxList
	{
		/// <summary>Initializes a new instance of the <see cref="CheckBoxList"/> class.</summary>
		public CheckBoxList()
		{
		}
	}
}

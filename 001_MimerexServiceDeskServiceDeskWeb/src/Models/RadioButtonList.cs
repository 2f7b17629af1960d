namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	/// <summary>
	/// Represents the WebApp's radiobuttons widget.
	/// </summary>
	public class RadioButtonList
	{
		/// <summary>Initializes a new instance of the <see cref="RadioButtonList"/> class.</summary>
		public RadioButtonList()
		{
		}
	}
}

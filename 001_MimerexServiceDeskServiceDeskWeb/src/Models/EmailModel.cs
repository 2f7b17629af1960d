namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// An e-mail address with the name of its owner.
    /// </summary>
    public class EmailModel
    {
        public EmailModel(string email, string name)
        {
            Email = email;
            Name = name;
        }

        public string Email { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// "Name &lt;email&gt;", or the address alone when there is no name (or the name alone
        /// when there is no address).
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(Name))
            {
                return Email ?? string.Empty;
            }
            if (string.IsNullOrEmpty(Email))
            {
                return Name;
            }
            return string.Format("{0} <{1}>", Name, Email);
        }
    }
}

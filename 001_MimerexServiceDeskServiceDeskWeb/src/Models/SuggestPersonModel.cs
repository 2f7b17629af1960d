using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// One person offered by a suggest box: name, second line (organization or a hint), portrait
    /// and e-mail. Group tells apart kinds of persons in one list (for example "exceptional"
    /// solvers); Special marks an entry that stands for no real person (negative ids).
    /// </summary>
    public class SuggestPersonModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string PersonPortraitHash { get; set; }
        public PortraitModel Portrait { get; set; }
        public string PlaceholderImageUrl { get; private set; }
        public string Email { get; set; }
        public string Group { get; set; }
        public bool Special { get; set; }

        public string NameWithEmail => new EmailModel(Email, Name).ToString();

        public SuggestPersonModel() { }

        public SuggestPersonModel(int id, string name, string description, string portraitHash, string email, bool special = false)
        {
            Id = id;
            Name = name;
            Description = description;
            PersonPortraitHash = portraitHash;
            Email = email;
            Special = special;
            PlaceholderImageUrl = VirtualPathUtility.ToAbsolute("~/Content/img/user-silhouette.png");
            Portrait = new PortraitModel(name, id, "portrait-32", !String.IsNullOrEmpty(portraitHash), 64, !special, false, false, false);
        }

        /// <summary>
        /// The entry of a row of a person suggest query (PersonId, DisplayLine1, DisplayLine2,
        /// PersonPortraitHash, PersonEmail, PersonEmail2), in the given group.
        /// </summary>
        public static SuggestPersonModel GetSuggestion(dynamic row, string group = null)
        {
            string email = string.IsNullOrEmpty((string)row.PersonEmail) ? (string)row.PersonEmail2 : (string)row.PersonEmail;
            return new SuggestPersonModel((int)row.PersonId, (string)row.DisplayLine1, (string)row.DisplayLine2 ?? string.Empty, (string)row.PersonPortraitHash, email)
            {
                Group = group
            };
        }

        /// <summary>
        /// The regular persons, then the exceptional ones (group "exceptional") that are not among
        /// the regular ones; either list may be null.
        /// </summary>
        public static List<SuggestPersonModel> GetSuggestions(IEnumerable<dynamic> regular, IEnumerable<dynamic> exceptional)
        {
            var result = new List<SuggestPersonModel>();
            foreach (var row in regular ?? Enumerable.Empty<dynamic>())
            {
                result.Add(GetSuggestion(row));
            }
            var regularIds = new HashSet<int>(result.Select(s => s.Id));
            foreach (var row in exceptional ?? Enumerable.Empty<dynamic>())
            {
                SuggestPersonModel suggestion = GetSuggestion(row, "exceptional");
                if (!regularIds.Contains(suggestion.Id))
                {
                    result.Add(suggestion);
                }
            }
            return result;
        }
    }
}
